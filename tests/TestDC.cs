using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using Xunit;

// Library and AutoAD act on the whole domain, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test domain controller that scripts/test-dc.sh starts. Tests make their objects with LDIF through
/// ldapmodify, in an OU of their own, and remove that OU after.
/// </summary>
static class TestDC
{
    public const string Password = "Passw0rd.Test1";
    public const string Domain = "DC=corp,DC=example";
    const string Bind = "-x -H ldap://127.0.0.1 -D Administrator@corp.example -w " + Password;

    /// <summary>Adds the records of an LDIF text; a record with a changetype changes an object</summary>
    public static void Ldif(string ldif)
    {
        string output;
        Assert.True(Run("ldapmodify", "-a " + Bind, ldif, out output) == 0, output);
    }

    /// <summary>Removes an object and all below it, if it is there</summary>
    public static void Remove(string dn)
    {
        string output;
        Run("ldapdelete", "-r " + Bind + " \"" + dn + "\"", "", out output);
    }

    /// <summary>Gets an attribute of the object with this cn, "" when it has none, null when there is no such object</summary>
    public static string Value(string cn, string attribute, string baseDN = Domain)
    {
        DirectoryEntry root = new DirectoryEntry("LDAP://localhost/" + baseDN, "CORP\\Administrator", Password);
        SearchResult result = new DirectorySearcher(root, "(cn=" + cn + ")").FindOne();
        return result == null ? null : result.Properties.Contains(attribute) ? result.Properties[attribute][0].ToString() : "";
    }

    public static bool Disabled(string cn)
    {
        return (Convert.ToInt32(Value(cn, "userAccountControl")) & 2) != 0;
    }

    /// <summary>
    /// Runs a built program as its users do: from a folder of its own, with an App.config of these settings,
    /// and a key on its standard input
    /// </summary>
    public static string RunProgram(string exe, Dictionary<string, string> settings, out string folder)
    {
        folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { exe, "ITtelligence.dll" })
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
        }
        File.WriteAllText(Path.Combine(folder, exe + ".config"), "<configuration><appSettings>" + string.Concat(settings.Select(s =>
            "<add key=\"" + s.Key + "\" value=\"" + System.Security.SecurityElement.Escape(s.Value) + "\" />")) + "</appSettings></configuration>");
        string output;
        Run("mono", exe, "\n", out output, folder);
        return output;
    }

    static int Run(string program, string arguments, string input, out string output, string folder = null)
    {
        ProcessStartInfo start = new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = folder ?? Path.GetTempPath()
        };
        using (Process process = Process.Start(start))
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

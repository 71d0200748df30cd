using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Library and AutoAD act on the whole domain, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test domain controller that scripts/test-dc.sh starts. Tests make their objects with LDIF through
/// ldapmodify, in an OU of their own, read them with ldapsearch, and remove that OU after.
/// </summary>
static class TestDC
{
    public const string Password = "Passw0rd.Test1";
    public const string Domain = "DC=corp,DC=example";
    public static readonly string ProgramFolder = Path.Combine(Path.GetTempPath(), "ADCleanup-AutoAD-tests");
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

    /// <summary>Gets an attribute of the object with this name, "" when it has none, null when there is no such object</summary>
    public static string Value(string name, string attribute, string baseDN = Domain)
    {
        string output;
        Run("ldapsearch", "-LLL -o ldif-wrap=no " + Bind + " -b \"" + baseDN + "\" \"(name=" + name + ")\" " + attribute, "", out output);
        string line = output.Split('\n').FirstOrDefault(l => l.StartsWith(attribute + ": ", StringComparison.OrdinalIgnoreCase));
        return !output.StartsWith("dn: ") ? null : line == null ? "" : line.Substring(attribute.Length + 2);
    }

    public static bool Disabled(string name)
    {
        return (Convert.ToInt32(Value(name, "userAccountControl")) & 2) != 0;
    }

    /// <summary>
    /// Runs a built program as its users do: from a folder of its own, with an App.config of these settings,
    /// and a key on its standard input
    /// </summary>
    public static string RunProgram(string exe, Dictionary<string, string> settings)
    {
        if (Directory.Exists(ProgramFolder))
        {
            Directory.Delete(ProgramFolder, true);
        }
        Directory.CreateDirectory(ProgramFolder);
        foreach (string file in new[] { exe, "ITtelligence.dll" })
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(ProgramFolder, file));
        }
        File.WriteAllText(Path.Combine(ProgramFolder, exe + ".config"), "<configuration><appSettings>" + string.Concat(settings.Select(s =>
            "<add key=\"" + s.Key + "\" value=\"" + System.Security.SecurityElement.Escape(s.Value) + "\" />")) +
            "</appSettings><runtime><legacyUnhandledExceptionPolicy enabled=\"1\" /></runtime></configuration>");
        string output;
        Run("mono", exe, "\n", out output, ProgramFolder);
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

/*
 * Checks Config against the test App.config: typed reads, defaults for missing keys, list
 * settings, and decryption with a key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ITtelligence;
using Xunit;

public class ConfigTests
{
    [Fact]
    public void ReadsTypedMultiAndEncryptedSettingsFromAppConfig()
    {
        Assert.Equal(true, Config.GetValue("aBool", false, Config.ConfigValueType.Boolean, ""));
        Assert.Equal(42, Config.GetValue("anInt", 0, Config.ConfigValueType.Int));
        // A missing key gives back the default, here 7.
        Assert.Equal(7, Config.GetValue("missing", 7, Config.ConfigValueType.Integer, ""));
        // A value that does not parse throws instead of falling back to the default.
        Assert.Throws<FormatException>(() => Config.GetValue("notAnInt", 0, Config.ConfigValueType.Int));
        Assert.Equal(new List<string> { "OU=One,DC=corp,DC=example", "OU=Two,DC=corp,DC=example" }, Config.GetMultiValue("aList"));
        // A missing list setting gives an empty list, not null.
        Assert.Empty(Config.GetMultiValue("missing"));
        Assert.Equal("Passw0rd.Test1", Config.GetValue("aPassword", "", Config.ConfigValueType.String, "PLACEHOLDER_ENCRYPTION_KEY"));
        // a value that was not encrypted is no password
        Assert.Throws<CryptographicException>(() => Config.GetValue("anInt", "", Config.ConfigValueType.String, "PLACEHOLDER_ENCRYPTION_KEY"));
    }
}

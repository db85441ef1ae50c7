/*
 * Checks that BinarySerializer round-trips a ConfigApp through the program's config file: the
 * current profile, the profile count, the auto-connection flag and the input device come back, and
 * PasswordProvisioning comes back null. It also checks that GetConfig returns false with a null
 * config when the file is missing or isn't XML. Any config file that existed before the test is
 * saved first and written back in finally; if there was none, the test's file is deleted.
 */
using System.Collections.ObjectModel;
using System.IO;
using DorleLia;
using DorleLia.Constantes;
using DorleLia.Tools;
using Xunit;

namespace Tests.DorleLia
{
    public class ConfigTests
    {
        [Fact]
        public void ProfilesAndSettingsAreKeptAndAMissingOrBrokenFileGivesNoConfig()
        {
            // A null value records that no config file existed, so finally deletes the file
            // instead of restoring it.
            byte[] kept = File.Exists(FileUri.CONFIG_FILE) ? File.ReadAllBytes(FileUri.CONFIG_FILE) : null;
            var serializer = new BinarySerializer();
            try
            {
                serializer.SetConfig(new ConfigApp
                {
                    Profiles = new ObservableCollection<Profile>
                    {
                        new Profile { Id = "1", Address = "prov.one", Login = "alice", Password = "x" },
                        new Profile { Id = "2", Address = "prov.two", Login = "bob", Password = Crypto.EncryptRijndaelManaged("s3cret!") }
                    },
                    LastProfileUsed = "2",
                    AutoConnection = true,
                    InputDevice = new DeviceInfo { m_name = "Headset mic", m_deviceType = DeviceType.INPUT },
                    PasswordProvisioning = "provisioning"
                });

                Assert.True(serializer.GetConfig(out ConfigApp config));
                // Profile "2" is the one named by LastProfileUsed, so the current profile is
                // expected to be bob's.
                Profile profile = config.GetCurrentProfile();
                Assert.Equal("bob", profile.Login);
                // The password was encrypted before saving and must decrypt to the original text,
                // so the serializer has to keep the encrypted string exactly as it was.
                Assert.Equal("s3cret!", Crypto.DecryptRijndaelManaged(profile.Password));
                Assert.Equal(2, config.Profiles.Count);
                Assert.True(config.AutoConnection);
                Assert.Equal("Headset mic", config.InputDevice.m_name);
                Assert.Equal(DeviceType.INPUT, config.InputDevice.m_deviceType);
                // PasswordProvisioning was set before saving, yet the test requires that it does
                // not survive the round trip.
                Assert.Null(config.PasswordProvisioning);

                File.Delete(FileUri.CONFIG_FILE);
                Assert.False(serializer.GetConfig(out config));
                Assert.Null(config);

                File.WriteAllText(FileUri.CONFIG_FILE, "not xml");
                Assert.False(serializer.GetConfig(out config));
                Assert.Null(config);
            }
            finally
            {
                if (kept != null)
                    File.WriteAllBytes(FileUri.CONFIG_FILE, kept);
                else
                    File.Delete(FileUri.CONFIG_FILE);
            }
        }
    }
}

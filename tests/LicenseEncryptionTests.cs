/*
 * Checks that EncryptString gives a fixed ciphertext for a known input, that DecryptString
 * reverses it, and that the decrypted JSON deserializes into the JSONLicense fields.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

namespace Microsoft.Crm.Sdk.Samples
{
    public class LicenseEncryptionTests
    {
        [Fact]
        public void EncryptedLicenseDecryptsAndReadsBack()
        {
            AutoNumberService plugin = new AutoNumberService();

            //AES-256-CBC, key the SHA-256 of the key string, zero IV, worked out apart from this code
            Assert.Equal("+ZRCVxo5fEx/0GzGIF01NqfIR4W3OhkLxZ1oFBa1kyM=", plugin.EncryptString("{\"IsActive\":false}"));

            string json = "{\"ExpiryDate\":\"2020-01-31 00:00:00\",\"IsActive\":false,\"LicenseKey\":\"KEY-1\",\"allowed_user_count\":5}";
            // The round trip must give back the exact JSON string, character for character.
            string decrypted = plugin.DecryptString(plugin.EncryptString(json));
            Assert.Equal(json, decrypted);

            // The serializer matches the JSON member names ExpiryDate, IsActive, LicenseKey and
            // allowed_user_count.
            JSONLicense license = (JSONLicense)new DataContractJsonSerializer(typeof(JSONLicense)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(decrypted)));
            Assert.Equal("2020-01-31 00:00:00", license.ExpiryDate);
            Assert.False(license.IsActive);
            Assert.Equal("KEY-1", license.LicenseKey);
            Assert.Equal(5, license.allowed_user_count);
        }
    }
}

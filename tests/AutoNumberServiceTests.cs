/*
 * Checks the gate the plug-in puts in front of numbering on account Create. Each test builds its
 * own PluginHost with a role, usually adds the example configuration, and then creates accounts
 * through the host's user. It asserts which cases throw, with which message, and whether an
 * account number was stored. A licence record is added and changed step by step to cover a
 * missing, inactive and expired licence.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

namespace Microsoft.Crm.Sdk.Samples
{
    public class AutoNumberServiceTests
    {
        /// <summary>
        /// Expected when there is no licence record, or one without new_value.
        /// </summary>
        const string NoLicense = "There is no license. Please activate license.";

        static bool IsNumbered(PluginHost host, Guid accountid)
        {
            return host.Organization.Retrieve("account", accountid, new ColumnSet("accountnumber")).Contains("accountnumber");
        }

        [Fact]
        public void NewRecordWithoutLicenseIsRefusedAndNotNumbered()
        {
            PluginHost host = new PluginHost("BririTia Custom Auto Numbering");
            Program.AddConfiguration(host.Organization);
            // The id is set in advance because Create throws and returns none; the stub stores the
            // account before the plug-in runs, so it can still be looked up.
            Entity account = new Entity("account", Guid.NewGuid()) { ["name"] = "Contoso" };

            InvalidPluginExecutionException e = Assert.Throws<InvalidPluginExecutionException>(() => host.User.Create(account));
            Assert.Contains(NoLicense, e.Message);
            Assert.False(IsNumbered(host, account.Id));
        }

        [Fact]
        public void UserWithoutRoleOrEntityWithoutConfigurationIsLeftAlone()
        {
            // A role with another name gets neither an error nor a number.
            PluginHost host = new PluginHost("Salesperson");
            Program.AddConfiguration(host.Organization);
            Assert.False(IsNumbered(host, host.User.Create(new Entity("account") { ["name"] = "Contoso" })));

            // The right role but no configuration for account also gives no error and no number.
            host = new PluginHost("BririTia Custom Auto Numbering");
            Assert.False(IsNumbered(host, host.User.Create(new Entity("account") { ["name"] = "Contoso" })));
        }

        [Fact]
        public void EmptyInactiveAndExpiredLicensesAreRefused()
        {
            // This role reaches the licence checks too, as the expected throws show.
            PluginHost host = new PluginHost("System Administrator");
            Program.AddConfiguration(host.Organization);
            Entity license = new Entity("new_briritiadata", Guid.NewGuid()) { ["new_product"] = "dynamiccrm-custom-auto-numbering" };
            host.Organization.Create(license);
            Assert.Contains(NoLicense, Assert.Throws<InvalidPluginExecutionException>(() => host.User.Create(new Entity("account"))).Message);

            // An inactive licence gets the activation message but not the no-licence one, so the
            // two cases are told apart.
            license["new_value"] = host.EncryptedLicense(new JSONLicense { IsActive = false });
            host.Organization.Update(license);
            string message = Assert.Throws<InvalidPluginExecutionException>(() => host.User.Create(new Entity("account"))).Message;
            Assert.Contains("Please activate license.", message);
            Assert.DoesNotContain(NoLicense, message);

            // Active, but its expiry lies in the past, so it is refused.
            license["new_value"] = host.EncryptedLicense(new JSONLicense { IsActive = true, ExpiryDate = "2020-01-31 00:00:00" });
            host.Organization.Update(license);
            message = Assert.Throws<InvalidPluginExecutionException>(() => host.User.Create(new Entity("account"))).Message;
            Assert.Contains("Please activate license.", message);
            Assert.DoesNotContain(NoLicense, message);
            // The stored licence is read back and decrypted to show it was rewritten as inactive
            // with the expiry kept.
            string stored = host.Plugin.DecryptString(host.Organization.Retrieve("new_briritiadata", license.Id, new ColumnSet("new_value")).GetAttributeValue<string>("new_value"));
            JSONLicense expired = (JSONLicense)new DataContractJsonSerializer(typeof(JSONLicense)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(stored)));
            Assert.False(expired.IsActive);
            Assert.Equal("2020-01-31 00:00:00", expired.ExpiryDate);
        }
    }
}

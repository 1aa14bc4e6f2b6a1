using Microsoft.Xrm.Sdk;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Microsoft.Crm.Sdk.Samples
{
    //the host's part as the example does it: the organization, the plug-in on Create of account and a user holding the role
    class PluginHost
    {
        public readonly InMemoryOrganization Organization = new InMemoryOrganization();
        /// <summary>
        /// One instance serves every Create. Tests read its state through getLatestValue.
        /// </summary>
        public readonly AutoNumberService Plugin = new AutoNumberService();
        public readonly IOrganizationService User;

        public PluginHost(string roleName)
        {
            Organization.RegisterCreatePlugin("account", Plugin);
            User = Program.AddUser(Organization, roleName);
        }

        //new_value of a licence record, as the plug-in reads it
        public string EncryptedLicense(JSONLicense license)
        {
            MemoryStream ms = new MemoryStream();
            new DataContractJsonSerializer(typeof(JSONLicense)).WriteObject(ms, license);
            // The licence is encrypted with the plug-in's own EncryptString, so its DecryptString
            // reads it back.
            return Plugin.EncryptString(Encoding.UTF8.GetString(ms.ToArray()));
        }
    }
}

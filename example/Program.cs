/*
 * Runs the auto-numbering plug-in end to end without a server. It builds an in-memory
 * organization, registers one AutoNumberService instance on Create of account, and adds a user
 * holding the plug-in's role and an active account configuration. It then creates two accounts
 * through that user and prints each account number or the plug-in's refusal. Next it asks the same
 * instance for getLatestValue. Last, it starts the licence service on a free loopback port and
 * calls two of its operations through a WCF channel, printing each result or fault.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ServiceModel;

namespace Microsoft.Crm.Sdk.Samples
{
    public class Program
    {
        static void Main()
        {
            //the host's part: the organization, the plug-in registered on Create of account, a user and a configuration
            InMemoryOrganization organization = new InMemoryOrganization();
            AutoNumberService plugin = new AutoNumberService();
            // The same instance runs on every account Create and answers getLatestValue at the
            // end, so the value printed there depends on what it kept while executing.
            organization.RegisterCreatePlugin("account", plugin);
            // Only the role's name ties this user to the plug-in; the tests show that a user whose
            // role has another name gets no number and no error.
            IOrganizationService user = AddUser(organization, "BririTia Custom Auto Numbering");
            Entity configuration = AddConfiguration(organization);

            foreach (string name in new[] { "Contoso", "Fabrikam" })
            {
                try
                {
                    // No licence record is stored, so, as AutoNumberServiceTests expects, each
                    // Create is refused with InvalidPluginExecutionException and the catch prints
                    // its message instead of a number.
                    Guid accountid = user.Create(new Entity("account") { ["name"] = name });
                    Console.WriteLine(name + ": " + user.Retrieve("account", accountid, new ColumnSet("accountnumber")).GetAttributeValue<string>("accountnumber"));
                }
                catch (InvalidPluginExecutionException e)
                {
                    Console.WriteLine(name + ": " + e.Message);
                }
            }
            // The tests build this from the account last created on the calling thread, so here it
            // is "Fab", "-", "AC0001", "-", then the four-digit year, "/" and the two-digit month.
            Console.WriteLine("Next number for the last account: " + plugin.getLatestValue(configuration));

            //the licence management web service, through its contract
            string address = LicenseServiceStandIn.FreeLoopbackAddress();
            using (new LicenseServiceStandIn(address))
            {
                ChannelFactory<DCRMPluginLicenseIService> factory = new ChannelFactory<DCRMPluginLicenseIService>(new BasicHttpBinding(), new EndpointAddress(address));
                DCRMPluginLicenseIService licenseservice = factory.CreateChannel();
                try
                {
                    // Every call is answered with a SOAP fault, which the channel raises as a
                    // FaultException carrying the fault string as its message.
                    Console.WriteLine("GetLicenseKey: " + licenseservice.GetLicenseKey("Ada", "Lovelace", "ada@contoso.com", "contoso.crm.dynamics.com", "dynamiccrm-custom-auto-numbering", "trial", "zone1"));
                }
                catch (FaultException e)
                {
                    Console.WriteLine("GetLicenseKey: " + e.Message);
                }
                try
                {
                    Console.WriteLine("AddPluginLicenseKey: " + licenseservice.AddPluginLicenseKey("", "", "zone1"));
                }
                catch (FaultException e)
                {
                    Console.WriteLine("AddPluginLicenseKey: " + e.Message);
                }
                // Abort tears the factory and its channel down at once, without the graceful close
                // exchange.
                factory.Abort();
            }
        }

        //a user holding the role
        public static IOrganizationService AddUser(InMemoryOrganization organization, string roleName)
        {
            // No systemuser record is created: this id appears only in the link record and as the
            // user of the returned service, which becomes UserId in the plug-in context.
            Guid userid = Guid.NewGuid();
            Guid roleid = organization.Create(new Entity("role") { ["name"] = roleName });
            organization.Create(new Entity("systemuserroles") { ["systemuserid"] = userid, ["roleid"] = roleid });
            return organization.CreateOrganizationService(userid);
        }

        //an active configuration for account: "AC", after the first 3 letters of the name, from 0001 by 1, then year/month
        public static Entity AddConfiguration(InMemoryOrganization organization)
        {
            // The value "select" leaves that part out, as GetLatestValueTests shows for the main
            // separator. With the name Contoso, this configuration gives Con-AC0001- followed by
            // the four-digit year, "/" and the two-digit month.
            Entity configuration = new Entity("auto_configuration");
            configuration["auto_entity"] = "Account";
            configuration["auto_entity_value"] = "account";
            configuration["auto_field"] = "Account Number";
            configuration["auto_field_value"] = "accountnumber";
            configuration["auto_isactive"] = true;
            configuration["auto_start_position"] = "0001";
            configuration["auto_number_length"] = 4;
            configuration["auto_auto_increment_by"] = 1;
            configuration["auto_prefix"] = "AC";
            configuration["auto_main_separator"] = "-";
            configuration["auto_prefix_entity_field"] = "name";
            configuration["auto_prefix_letter"] = "3";
            configuration["auto_prefix_separator"] = "select";
            configuration["auto_prefix_is_date_generate"] = false;
            configuration["auto_prefix_date_format"] = "select,select,select";
            configuration["auto_prefix_is_with_date_separator"] = false;
            configuration["auto_prefix_date_separator"] = "select";
            configuration["auto_suffix_entity_field"] = "select";
            configuration["auto_suffix_letter"] = "0";
            configuration["auto_suffix_separator"] = "select";
            configuration["auto_suffix_is_date_generate"] = true;
            configuration["auto_suffix_date_format"] = "YYYY,MM,select";
            configuration["auto_suffix_is_with_date_separator"] = true;
            configuration["auto_suffix_date_separator"] = "/";
            Guid configurationid = organization.Create(configuration);
            // Retrieve returns a copy that includes auto_configurationid, so changing it leaves
            // the stored record alone; the tests therefore alter this entity freely but set
            // auto_current_position through Update.
            return organization.Retrieve("auto_configuration", configurationid, new ColumnSet(true));
        }
    }
}

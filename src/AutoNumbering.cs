/*
 * Generates a formatted sequence number for a newly created Dynamics record and writes it into a
 * configured field. Execute runs as the calling user and stops silently unless that user holds one
 * of two named roles and the entity has configuration rows. It then requires a license row whose
 * decrypted JSON is active and not past its expiry date. For the first active configuration it
 * calls getLatestValue, which combines prefix and suffix text, dates from the server clock and a
 * counter read from the configuration row, and it checks up to three times that no record already
 * holds the value. The thread-static fields carry state between the two methods: Execute sets
 * service, createid and contextPrimaryEntityName before getLatestValue reads them, and
 * getLatestValue leaves the bare counter in autonumber for Execute to store back.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Plugin entry type; it keeps no instance fields, so all per-call state lives in the
    /// thread-static fields below or in locals.
    /// </summary>
    public class AutoNumberService : IPlugin
    {
        /// <summary>
        /// Organization service created in Execute for the calling user; getLatestValue uses it for
        /// every retrieve, so it must be assigned before that method is called. ThreadStatic gives
        /// each thread its own copy, so concurrent executions on different threads do not overwrite
        /// each other's value.
        /// </summary>
        [ThreadStatic] static IOrganizationService service;
        /// <summary>
        /// Id of the record being numbered; getLatestValue reads the prefix and suffix source
        /// fields from this record.
        /// </summary>
        [ThreadStatic] static Guid createid;
        /// <summary>
        /// Logical name of the entity being numbered, paired with createid when getLatestValue
        /// retrieves the record.
        /// </summary>
        [ThreadStatic] static string contextPrimaryEntityName;
        /// <summary>
        /// Bare numeric part of the last generated value, already zero-padded; getLatestValue
        /// writes it and Execute saves it as the configuration's new current position.
        /// </summary>
        [ThreadStatic] static string autonumber;
        public void Execute(IServiceProvider serviceProvider)
        {
            // The tracing service is written to only in the general catch block, just before the
            // exception is rethrown.
            ITracingService objtracingservice = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            //Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {

                // A bare entity holding only the id, so the later Update sends just the number
                // field and leaves the record's other attributes untouched.
                Entity objentity = new Entity(context.PrimaryEntityName);
                objentity.Id = context.PrimaryEntityId;

                Guid signatureid = new Guid(context.OutputParameters["id"].ToString());

                try
                {
                    IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                    // Every query and update below runs with the calling user's privileges, not as
                    // the system.
                    service = factory.CreateOrganizationService(context.UserId);

                    createid = context.PrimaryEntityId;
                    contextPrimaryEntityName = context.PrimaryEntityName;
                    // Stays false unless some role held by the user matches one of the two names;
                    // a user with no roles or no match leaves it false and the plugin ends without
                    // error.
                    bool isvalidrole = false;
                    //check current logged in user roles
                    QueryExpression querysystemuserrole = new QueryExpression
                    {
                        EntityName = "systemuserroles",
                        ColumnSet = new ColumnSet("systemuserid", "roleid"),
                        Criteria = new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                            {
                                new ConditionExpression
                                {
                                    // Reads the user-to-role link rows for the calling user; each
                                    // row gives one role id, which is then looked up by name.
                                    AttributeName = "systemuserid",
                                    Operator = ConditionOperator.Equal,
                                    Values = {context.UserId}
                                }
                            }
                        }
                    };
                    DataCollection<Entity> lstsystemuserrole = service.RetrieveMultiple(querysystemuserrole).Entities;
                    if (lstsystemuserrole.Count > 0)
                    {
                        for (int i = 0; i < lstsystemuserrole.Count; i++)
                        {
                            // Throws if a link row lacks roleid; the general catch turns that into
                            // a plugin exception.
                            Guid roleid = new Guid(lstsystemuserrole[i].Attributes["roleid"].ToString());
                            QueryExpression queryrole = new QueryExpression
                            {
                                EntityName = "role",
                                ColumnSet = new ColumnSet("name", "roleid"),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = "roleid",
                                        Operator = ConditionOperator.Equal,
                                        Values = {roleid}
                                    }
                                }
                                }
                            };
                            // One query per role; only the first returned row is inspected, since
                            // a role id matches at most one role.
                            DataCollection<Entity> lstrole = service.RetrieveMultiple(queryrole).Entities;

                            if (lstrole.Count > 0)
                            {
                                if (lstrole[0].Attributes.Contains("name"))
                                {
                                    // The name comparison is exact and case-sensitive, so a
                                    // renamed or differently cased role does not qualify.
                                    if (Convert.ToString(lstrole[0].Attributes["name"]) == "System Administrator" || Convert.ToString(lstrole[0].Attributes["name"]) == "BririTia Custom Auto Numbering")
                                    {
                                        isvalidrole = true;
                                    }
                                }
                            }
                        }
                    }

                    // Without a qualifying role nothing is generated and no error is raised, so
                    // the record simply keeps an empty number field.
                    if (isvalidrole)
                    {

                        #region fecthquerytoget all active configuration data
                        QueryExpression querycustomfield = new QueryExpression();
                        querycustomfield.Distinct = false;
                        // Configuration rows drive the whole format; the query returns them
                        // regardless of auto_isactive, which is checked later per row.
                        querycustomfield.EntityName = "auto_configuration";

                        #region column set for each property
                        querycustomfield.ColumnSet = new ColumnSet("auto_configurationid", "auto_entity", "auto_entity_value", "auto_current_position", "auto_field", "auto_field_value", "auto_number_length", "auto_prefix", "auto_start_position", "auto_isactive", "auto_prefix_entity_field", "auto_prefix_letter", "auto_prefix_is_date_generate", "auto_prefix_date_format", "auto_prefix_separator", "auto_prefix_is_with_date_separator", "auto_prefix_date_separator", "auto_suffix_entity_field", "auto_suffix_letter", "auto_suffix_is_date_generate", "auto_suffix_date_format", "auto_suffix_separator", "auto_suffix_is_with_date_separator", "auto_suffix_date_separator", "auto_auto_increment_by", "auto_main_separator", "auto_suffix");
                        #endregion

                        FilterExpression querycustomfieldfilterexpress1 = new FilterExpression { FilterOperator = LogicalOperator.And };
                        // Matches rows whose auto_entity_value equals the logical name of the
                        // created entity, so several rows may apply to one entity.
                        querycustomfieldfilterexpress1.Conditions.Add(new ConditionExpression("auto_entity_value", ConditionOperator.Equal, context.PrimaryEntityName.ToString()));
                        querycustomfield.Criteria.Filters.Add(querycustomfieldfilterexpress1);



                        DataCollection<Entity> lstautoconfigurationdata = service.RetrieveMultiple(querycustomfield).Entities;

                        #endregion fecthquerytoget all active configuration data

                        // With no configuration for this entity the license is never checked and
                        // nothing happens.
                        if (lstautoconfigurationdata.Count > 0)
                        {
                            bool islicensevalid = false;
                            #region license validation
                            querycustomfield = new QueryExpression();
                            querycustomfield.EntityName = "new_briritiadata";
                            querycustomfield.ColumnSet = new ColumnSet("new_product", "new_value", "new_data");
                            // The license is a single row keyed by a fixed product text; only the
                            // first matching row is read.
                            querycustomfield.Criteria.Conditions.Add(new ConditionExpression("new_product", ConditionOperator.Equal, "dynamiccrm-custom-auto-numbering"));
                            DataCollection<Entity> lstlicense = service.RetrieveMultiple(querycustomfield).Entities;
                            if (lstlicense.Count > 0)
                            {
                                if (lstlicense[0].Attributes.Contains("new_value"))
                                {
                                    if (lstlicense[0].Attributes["new_value"] != null)
                                    {
                                        // new_value holds Base64 AES ciphertext; it is decrypted
                                        // with DecryptString and the result parsed as JSON into a
                                        // JSONLicense.
                                        string strJsonlicense = Convert.ToString(lstlicense[0].Attributes["new_value"]);
                                        string decryptjsonlicense = DecryptString(strJsonlicense);
                                        var serializerstr = new DataContractJsonSerializer(typeof(JSONLicense));
                                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(decryptjsonlicense));
                                        var obj = (JSONLicense)serializerstr.ReadObject(ms);

                                        // An inactive license throws at once, which aborts the
                                        // plugin and surfaces the message to the user.
                                        if (obj.IsActive == true)
                                        {
                                            // An empty or missing expiry date means the active
                                            // license never expires.
                                            if (obj.ExpiryDate != null && obj.ExpiryDate != "")
                                            {
                                                // Expects the text to start with year-month-day
                                                // separated by hyphens; anything after the first
                                                // space, such as a time, is dropped. Text in another
                                                // layout makes the number parsing or the DateTime
                                                // constructor throw.
                                                string[] str = obj.ExpiryDate.Split(' ');
                                                string[] strDate = str[0].Split('-');

                                                int year = Convert.ToInt32(strDate[0]);
                                                int month = Convert.ToInt32(strDate[1]);
                                                int day = Convert.ToInt32(strDate[2]);

                                                DateTime licenseDate = new DateTime(year, month, day);

                                                // Built from the date parts only, so the comparison
                                                // ignores time of day.
                                                DateTime currentDate =
                                                    new DateTime(DateTime.Today.Year,
                                                    DateTime.Today.Month,
                                                    DateTime.Today.Day);

                                                // Strictly greater: on the expiry day itself the
                                                // license still counts as valid, and it fails from
                                                // the following day.
                                                if (currentDate > licenseDate)
                                                {
                                                    // On expiry the license row is rewritten with
                                                    // IsActive false, re-encrypted with EncryptString so
                                                    // DecryptString can read it back, and then the
                                                    // plugin throws.
                                                    obj.IsActive = false;

                                                    MemoryStream ms2 = new MemoryStream();
                                                    var seri = new DataContractJsonSerializer(typeof(JSONLicense));
                                                    seri.WriteObject(ms2, obj);
                                                    ms2.Position = 0;
                                                    StreamReader sr = new StreamReader(ms2);
                                                    string strExpiredJson = sr.ReadToEnd();

                                                    string encryptExpiredJson = EncryptString(strExpiredJson);
                                                    // The row's own primary id is returned by
                                                    // RetrieveMultiple alongside the requested columns,
                                                    // so it can be read here even though it was not in
                                                    // the column set.
                                                    Guid jsonguid = new Guid(lstlicense[0].Attributes["new_briritiadataid"].ToString());
                                                    Entity en = service.Retrieve("new_briritiadata", jsonguid, new ColumnSet("new_product", "new_value"));
                                                    en["new_value"] = encryptExpiredJson;
                                                    service.Update(en);

                                                    // Thrown after the update; whether that update
                                                    // persists depends on the pipeline transaction the
                                                    // plugin runs in.
                                                    throw new InvalidPluginExecutionException("Please activate license.");
                                                }
                                                else
                                                    islicensevalid = true;
                                            }
                                            else
                                            {
                                                islicensevalid = true;
                                            }
                                        }
                                        else
                                        {
                                            throw new InvalidPluginExecutionException("Please activate license.");
                                        }

                                    }
                                    else
                                    {
                                        // Reached when the license row exists but its value is
                                        // null.
                                        throw new InvalidPluginExecutionException("There is no license. Please activate license.");
                                    }

                                }
                                else
                                {
                                    throw new InvalidPluginExecutionException("There is no license. Please activate license.");
                                }

                            }
                            else
                            {
                                // Reached when no license row exists for the product key.
                                throw new InvalidPluginExecutionException("There is no license. Please activate license.");
                            }

                            #endregion license validation

                            // Every path through the license block that did not throw sets this to
                            // true, so reaching this check means the license passed.
                            if (islicensevalid)
                            {


                            for (int i = 0; i < lstautoconfigurationdata.Count; i++)
                            {
                                // Compares text, so the stored value's string form must read
                                // "true" in any case; a row without auto_isactive throws a
                                // KeyNotFoundException.
                                if (lstautoconfigurationdata[i].Attributes["auto_isactive"].ToString().ToLower() == "true")
                                {
                                    // Logical name of the field on the created record that
                                    // receives the generated value.
                                    string fieldname = lstautoconfigurationdata[i].Attributes["auto_field_value"].ToString();

                                    // Builds the candidate value and, as a side effect, sets
                                    // autonumber to its numeric part.
                                    string newautonumber = getLatestValue(lstautoconfigurationdata[i]);

                                    // At most three attempts; if each finds an existing record
                                    // with the same value, the record is left unnumbered and the
                                    // counter is not saved.
                                    for (int j = 0; j < 3; j++)
                                    {
                                        //to prevent duplicate autonumber.
                                        QueryExpression queryduplicate = new QueryExpression();
                                        queryduplicate.Distinct = false;
                                        queryduplicate.EntityName = context.PrimaryEntityName;
                                        queryduplicate.ColumnSet = new ColumnSet(fieldname);

                                        FilterExpression queryduplicatefilterexpress = new FilterExpression { FilterOperator = LogicalOperator.And };
                                        // Looks for any record of the same entity whose target
                                        // field already equals the candidate.
                                        queryduplicatefilterexpress.Conditions.Add(new ConditionExpression(fieldname, ConditionOperator.Equal, newautonumber));
                                        queryduplicate.Criteria.Filters.Add(queryduplicatefilterexpress);



                                        DataCollection<Entity> lstduplicaterecord = service.RetrieveMultiple(queryduplicate).Entities;

                                        if (lstduplicaterecord.Count == 0)
                                        {

                                            //current auto number
                                            ColumnSet columncurrentposition = new ColumnSet("auto_current_position");

                                            // The record is written before the counter, so a
                                            // failure while saving the counter leaves the number
                                            // on the record but the old position in the
                                            // configuration.
                                            objentity[fieldname] = newautonumber;
                                            service.Update(objentity);

                                            Guid configurationguid = new Guid(lstautoconfigurationdata[i].Attributes["auto_configurationid"].ToString());
                                            Entity appentity = service.Retrieve("auto_configuration", configurationguid, columncurrentposition);
                                            // Stores the bare padded counter, not the full
                                            // formatted value; for a value of "Al-03/INV0042" the
                                            // stored position is "0042".
                                            appentity["auto_current_position"] = autonumber;
                                            service.Update(appentity);
                                            break;
                                        }
                                        //get latest auto number
                                        newautonumber = getLatestValue(lstautoconfigurationdata[i]);
                                    }
                                    // Only the first active configuration for the entity is
                                    // processed, whatever the outcome of its attempts.
                                    break;
                                }
                            }
                        }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> e)
                {
                    // Service faults are rethrown with the whole fault text in the message.
                    throw new InvalidPluginExecutionException("An error occurred while updating Field : " + e, e);
                }
                catch (Exception ex)
                {
                    // Any other exception, including the license and parsing failures above, is
                    // traced in full and rethrown with only its message.
                    objtracingservice.Trace("FollowupPlugin: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}",
                        ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Builds the full value as optional prefix block, main separator, fixed prefix, counter,
        /// fixed suffix, main separator and optional suffix block. It reads the counter and start
        /// position fresh from the store, the formatting options from the passed row, and source
        /// field text from the created record, then sets autonumber to the new counter.
        /// </summary>
        public string getLatestValue(Entity configurationdata)
        {
            ColumnSet columncurrentposition = new ColumnSet("auto_current_position", "auto_start_position");

            Guid configurationguid = new Guid(configurationdata.Attributes["auto_configurationid"].ToString());
            // Re-reading here, rather than trusting the passed row, picks up the latest stored
            // position on every call.
            Entity appentity = service.Retrieve("auto_configuration", configurationguid, columncurrentposition);

            // The start position must be present; its text length also sets the zero-padding width
            // for the counter.
            string startposition = appentity.Attributes["auto_start_position"].ToString();

            string latestgeneratedvalue = string.Empty;

            // Step added to the counter on each generation; the attribute must exist and hold an
            // integer.
            int autoincrementby = Convert.ToInt32(configurationdata.Attributes["auto_auto_increment_by"].ToString());
            string mainseparator = configurationdata.Attributes["auto_main_separator"].ToString();
            // The text "select" stands for no choice and becomes an empty separator; the prefix
            // and suffix separators follow the same rule.
            if (mainseparator == "select")
                mainseparator = "";

            //prefixentityfield
            string prefixentityfield = "";
            // Optional options default to empty or false when the attribute is absent from the
            // row.
            if (configurationdata.Attributes.Contains("auto_prefix_entity_field"))
                prefixentityfield = configurationdata.Attributes["auto_prefix_entity_field"].ToString();

            //prefixletter
            string prefixletter = "";
            if (configurationdata.Attributes.Contains("auto_prefix_letter"))
                prefixletter = configurationdata.Attributes["auto_prefix_letter"].ToString();

            //prefixisdategenerate
            bool prefixisdategenerate = false;
            if (configurationdata.Attributes.Contains("auto_prefix_is_date_generate"))
                prefixisdategenerate = Convert.ToBoolean(configurationdata.Attributes["auto_prefix_is_date_generate"].ToString());

            //prefixdateformat
            string prefixdateformat = "";
            if (configurationdata.Attributes.Contains("auto_prefix_date_format"))
                prefixdateformat = configurationdata.Attributes["auto_prefix_date_format"].ToString();

            //prefixseparator
            string prefixseparator = "";
            if (configurationdata.Attributes.Contains("auto_prefix_separator"))
                prefixseparator = configurationdata.Attributes["auto_prefix_separator"].ToString();
            if (prefixseparator == "select")
                prefixseparator = "";


            // Unlike the prefix options above, this and the remaining date options are read
            // without a presence check, so a missing attribute throws KeyNotFoundException.
            bool prefixiswithdateseparator = Convert.ToBoolean(configurationdata.Attributes["auto_prefix_is_with_date_separator"].ToString());

            string prefixdateseparator = configurationdata.Attributes["auto_prefix_date_separator"].ToString();

            //suffixentityfield
            string suffixentityfield = "";
            if (configurationdata.Attributes.Contains("auto_suffix_entity_field"))
                suffixentityfield = configurationdata.Attributes["auto_suffix_entity_field"].ToString();

            //suffixletter
            string suffixletter = "";
            if (configurationdata.Attributes.Contains("auto_suffix_letter"))
                suffixletter = configurationdata.Attributes["auto_suffix_letter"].ToString();

            // The suffix date options are required even when suffix date generation is off,
            // because they are read before that flag is tested.
            bool suffixisdategenerate = Convert.ToBoolean(configurationdata.Attributes["auto_suffix_is_date_generate"].ToString());

            string suffixdateformat = configurationdata.Attributes["auto_suffix_date_format"].ToString();

            string suffixseparator = configurationdata.Attributes["auto_suffix_separator"].ToString();
            if (suffixseparator == "select")
                suffixseparator = "";

            bool suffixiswithdateseparator = Convert.ToBoolean(configurationdata.Attributes["auto_suffix_is_with_date_separator"].ToString());

            string suffixdateseparator = configurationdata.Attributes["auto_suffix_date_separator"].ToString();

            string prefix = "";
            string suffix = "";
            string prefixentityext = "";
            string suffixentityext = "";
            if (configurationdata.Attributes.Contains("auto_prefix"))
                prefix = configurationdata.Attributes["auto_prefix"].ToString();
            if (configurationdata.Attributes.Contains("auto_suffix"))
                suffix = configurationdata.Attributes["auto_suffix"].ToString();

            //get field value

            Entity record = null;
            // The record is retrieved only when at least one side names a field other than
            // "select", and only those columns are requested.
            if (prefixentityfield != "select" && suffixentityfield != "select")
            {
                // Reads back the saved record, so the values come from the created row, not from
                // the plugin's input.
                record = service.Retrieve(contextPrimaryEntityName, createid, new ColumnSet(prefixentityfield, suffixentityfield));
            }
            else if (prefixentityfield != "select")
            {
                record = service.Retrieve(contextPrimaryEntityName, createid, new ColumnSet(prefixentityfield));
            }
            else if (suffixentityfield != "select")
            {
                record = service.Retrieve(contextPrimaryEntityName, createid, new ColumnSet(suffixentityfield));
            }


            if (record != null)
            {
                if (prefixentityfield != "select")
                {
                    if (record.Attributes.Contains(prefixentityfield))
                    {
                        // The field's string form is cut to the configured letter count; "Alpha"
                        // with a count of 2 becomes "Al", and shorter text is kept whole.
                        prefixentityext = record.Attributes[prefixentityfield].ToString();

                        int prefixentityfieldlength = prefixentityext.Length;
                        // The letter count must parse as an integer whenever a prefix field is
                        // chosen and present on the record, or Convert.ToInt32 throws.
                        int prefixletterlength = Convert.ToInt32(prefixletter);
                        if (prefixentityfieldlength > prefixletterlength)
                        {
                            prefixentityext = prefixentityext.Substring(0, prefixletterlength);
                        }
                    }
                }

                if (suffixentityfield != "select")
                {
                    if (record.Attributes.Contains(suffixentityfield))
                    {
                        suffixentityext = record.Attributes[suffixentityfield].ToString();

                        int suffixentityfieldlength = suffixentityext.Length;
                        // Same truncation rule as the prefix, using the suffix letter count.
                        int suffixletterlength = Convert.ToInt32(suffixletter);
                        if (suffixentityfieldlength > suffixletterlength)
                        {
                            suffixentityext = suffixentityext.Substring(0, suffixletterlength);
                        }
                    }
                }
            }


            string prefixdate = "";
            string suffixdate = "";
            if (prefixisdategenerate)
            {
                // The format is exactly three comma-separated tokens; fewer than three makes the
                // indexing throw, and extra tokens are ignored.
                string[] dateformat = prefixdateformat.Split(',');
                string format1 = dateformat[0];
                string format2 = dateformat[1];
                string format3 = dateformat[2];

                // Taken from DateTime.Now, so the date reflects the server's local clock, and the
                // "MMM" month abbreviation follows the current culture.
                string currentday = DateTime.Now.ToString("dd");
                string currentmonth = DateTime.Now.ToString("MM"); ;
                string currentyy = DateTime.Now.ToString("yy"); ;
                string currentyyyy = DateTime.Now.ToString("yyyy"); ;
                string currentmonthstring = DateTime.Now.ToString("MMM"); ;


                string format1name = "";
                // Recognized tokens are MM, DD, YY, YYYY and Month; any other token, including an
                // empty one, contributes nothing.
                if (format1 == "MM")
                    format1name = currentmonth;
                else if (format1 == "DD")
                    format1name = currentday;
                else if (format1 == "YY")
                    format1name = currentyy;
                else if (format1 == "YYYY")
                    format1name = currentyyyy;
                else if (format1 == "Month")
                    format1name = currentmonthstring;
                else
                    format1name = "";

                string format2name = "";
                if (format2 == "MM")
                    format2name = currentmonth;
                else if (format2 == "DD")
                    format2name = currentday;
                else if (format2 == "YY")
                    format2name = currentyy;
                else if (format2 == "YYYY")
                    format2name = currentyyyy;
                else if (format2 == "Month")
                    format2name = currentmonthstring;
                else
                    format2name = "";

                string format3name = "";
                if (format3 == "MM")
                    format3name = currentmonth;
                else if (format3 == "DD")
                    format3name = currentday;
                else if (format3 == "YY")
                    format3name = currentyy;
                else if (format3 == "YYYY")
                    format3name = currentyyyy;
                else if (format3 == "Month")
                    format3name = currentmonthstring;
                else
                    format3name = "";

                // Places the separator only between non-empty parts and never at the end;
                // "MM,,YYYY" with "-" gives month-year joined by a single "-", because the first
                // part takes the separator when the second is empty and the third is not.
                if (prefixiswithdateseparator)
                {
                    string datesep = prefixdateseparator;

                    if (format1name != "")
                    {
                        if (format2name != "")
                            format1name = format1name + datesep;
                        if (format2name == "" && format3name != "")
                            format1name = format1name + datesep;
                    }

                    if (format2name != "")
                    {
                        if (format3name != "")
                            format2name = format2name + datesep;
                    }

                    prefixdate = format1name + format2name + format3name;
                }
                else
                {
                    // Without the date separator option the parts are simply concatenated.
                    prefixdate = format1name + format2name + format3name;
                }

            }
            // Mirrors the prefix date logic, using the suffix format and separator settings.
            if (suffixisdategenerate)
            {
                string[] dateformat = suffixdateformat.Split(',');
                string format1 = dateformat[0];
                string format2 = dateformat[1];
                string format3 = dateformat[2];

                string currentday = DateTime.Now.ToString("dd");
                string currentmonth = DateTime.Now.ToString("MM"); ;
                string currentyy = DateTime.Now.ToString("yy"); ;
                string currentyyyy = DateTime.Now.ToString("yyyy"); ;
                string currentmonthstring = DateTime.Now.ToString("MMM"); ;


                string format1name = "";
                if (format1 == "MM")
                    format1name = currentmonth;
                else if (format1 == "DD")
                    format1name = currentday;
                else if (format1 == "YY")
                    format1name = currentyy;
                else if (format1 == "YYYY")
                    format1name = currentyyyy;
                else if (format1 == "Month")
                    format1name = currentmonthstring;
                else
                    format1name = "";

                string format2name = "";
                if (format2 == "MM")
                    format2name = currentmonth;
                else if (format2 == "DD")
                    format2name = currentday;
                else if (format2 == "YY")
                    format2name = currentyy;
                else if (format2 == "YYYY")
                    format2name = currentyyyy;
                else if (format2 == "Month")
                    format2name = currentmonthstring;
                else
                    format2name = "";

                string format3name = "";
                if (format3 == "MM")
                    format3name = currentmonth;
                else if (format3 == "DD")
                    format3name = currentday;
                else if (format3 == "YY")
                    format3name = currentyy;
                else if (format3 == "YYYY")
                    format3name = currentyyyy;
                else if (format3 == "Month")
                    format3name = currentmonthstring;
                else
                    format3name = "";

                if (suffixiswithdateseparator)
                {
                    string datesep = suffixdateseparator;

                    if (format1name != "")
                    {
                        if (format2name != "")
                            format1name = format1name + datesep;
                        if (format2name == "" && format3name != "")
                            format1name = format1name + datesep;
                    }

                    if (format2name != "")
                    {
                        if (format3name != "")
                            format2name = format2name + datesep;
                    }

                    // The separator rule matches the prefix case: separators go only between
                    // non-empty parts.
                    suffixdate = format1name + format2name + format3name;
                }
                else
                {
                    suffixdate = format1name + format2name + format3name;
                }
            }

            string prefixfinal = "";
            // With source field text the block is text plus separator plus date; "Al", "-" and
            // "03" give "Al-03". Without field text, only the date is used and the prefix
            // separator is dropped.
            if (prefixentityext != "")
            {
                prefixfinal = prefixentityext + prefixseparator + prefixdate;
            }
            else
            {
                prefixfinal = prefixdate;
            }

            string suffixfinal = "";
            if (suffixentityext != "")
            {
                // Same composition for the suffix block from its field text, separator and date.
                suffixfinal = suffixentityext + suffixseparator + suffixdate;
            }
            else
            {
                suffixfinal = suffixdate;
            }


            // With no stored position the seed is start minus step, so the first number equals the
            // start; start "0001" with step 1 seeds 0, which yields 1.
            if (!appentity.Attributes.Contains("auto_current_position"))
            {
                latestgeneratedvalue = (Convert.ToInt32(startposition) - autoincrementby).ToString();
            }
            else
            {
                // Otherwise the last saved counter is the base; it must parse as an integer.
                latestgeneratedvalue = appentity.Attributes["auto_current_position"].ToString();
            }

            // The new counter is the base plus the step; a stored "41" with step 1 gives "42".
            autonumber = (Convert.ToInt32(latestgeneratedvalue) + autoincrementby).ToString();

            // Pads with leading zeros to the length of the start position text; "42" with start
            // "0001" becomes "0042". A counter that already has that many digits or more is left
            // as is, so numbers keep growing past the width.
            if (autonumber.Length < startposition.Length)
            {
                autonumber = Convert.ToInt32(autonumber).ToString(new String('0', startposition.Length));
            }

            string mainprefixfinal = "";
            // The main separator appears only next to a non-empty prefix or suffix block, never at
            // either end of the value.
            if (prefixfinal == "" && suffixfinal == "")
            {
                mainprefixfinal = prefix + autonumber + suffix;
            }
            else if (prefixfinal == "")
            {
                mainprefixfinal = prefix + autonumber + suffix + mainseparator + suffixfinal;
            }
            else if (suffixfinal == "")
            {
                mainprefixfinal = prefixfinal + mainseparator + prefix + autonumber + suffix;
            }
            else
            {
                // With both blocks present, "Al-03", main separator "/", prefix "INV", counter
                // "0042" and suffix block "X" give "Al-03/INV0042/X".
                mainprefixfinal = prefixfinal + mainseparator + prefix + autonumber + suffix + mainseparator + suffixfinal;
            }

            return mainprefixfinal;
        }

        /// <summary>
        /// Encrypts with AES in CBC mode; the 256-bit key is the SHA-256 hash of the ASCII bytes of
        /// the key text, and the output is Base64. Plain text is converted as ASCII, so any
        /// non-ASCII character becomes '?' and does not round-trip.
        /// </summary>
        public string EncryptString(string plainText)
        {
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            SHA256 sha256Hash = SHA256.Create();
            byte[] hashBytes = sha256Hash.ComputeHash(Encoding.ASCII.GetBytes(key));

            // A fresh 16-byte array, so the IV is identical on every call and matches the one
            // DecryptString builds.
            byte[] iv = new byte[16];
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Key = hashBytes;
            aes.IV = iv;

            MemoryStream memoryStream = new MemoryStream();

            ICryptoTransform aesEncryptor = aes.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesEncryptor, CryptoStreamMode.Write);
            byte[] plainBytes = Encoding.ASCII.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // Flushing the final block writes the padded last block; without it the buffer would
            // hold incomplete ciphertext.
            cryptoStream.FlushFinalBlock();
            // The bytes are copied out before the streams are closed.
            byte[] cipherBytes = memoryStream.ToArray();

            memoryStream.Close();
            cryptoStream.Close();

            string cipherText = Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);
            return cipherText;
        }

        /// <summary>
        /// Inverse of EncryptString; the key and IV must be derived the same way or decryption
        /// fails.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            SHA256 sha256Hash = SHA256.Create();
            byte[] hashBytes = sha256Hash.ComputeHash(Encoding.ASCII.GetBytes(key));

            byte[] iv = new byte[16];
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Key = hashBytes;
            aes.IV = iv;

            MemoryStream memoryStream = new MemoryStream();

            ICryptoTransform aesDecryptor = aes.CreateDecryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesDecryptor, CryptoStreamMode.Write);
            string plainText = String.Empty;
            try
            {
                // Input that is not valid Base64 throws FormatException, and ciphertext produced
                // with a different key or altered in storage usually throws CryptographicException
                // when the padding is removed; either propagates to Execute's general catch.
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                // Completes decryption and strips the padding before the buffer is read.
                cryptoStream.FlushFinalBlock();
                byte[] plainBytes = memoryStream.ToArray();
                // Decoded as ASCII to match the encoding EncryptString uses.
                plainText = Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
            }
            finally
            {
                // The finally closes both streams whether or not decryption succeeds.
                memoryStream.Close();
                cryptoStream.Close();
            }
            return plainText;
        }
    }
}

/*
 * Checks how getLatestValue builds a number from the configuration entity it is passed, the stored
 * current position and the account the plug-in last handled. Each CreateAccount is refused for
 * lack of a licence, yet the later asserts show that the instance kept what it needs. Each test
 * starts from a fresh host and configuration.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Microsoft.Crm.Sdk.Samples
{
    //getLatestValue on the plug-in instance after Execute has run for a new account, behind the licence check
    public class GetLatestValueTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own organization and
        /// plug-in.
        /// </summary>
        readonly PluginHost host = new PluginHost("BririTia Custom Auto Numbering");
        readonly Entity configuration;

        public GetLatestValueTests()
        {
            configuration = Program.AddConfiguration(host.Organization);
        }

        void CreateAccount(string name)
        {
            Entity account = new Entity("account");
            if (name != null)
                account["name"] = name;
            // Refused because no licence record exists; the tests rely on what the plug-in kept
            // before refusing.
            Assert.Throws<InvalidPluginExecutionException>(() => host.User.Create(account));
        }

        static string YearSlashMonth()
        {
            // Mirrors the suffix format "YYYY,MM,select" with "/" as the separator: four-digit
            // year, slash, zero-padded month.
            return DateTime.Today.Year + "/" + DateTime.Today.Month.ToString("00");
        }

        [Fact]
        public void ComposesLettersPrefixPaddedNumberAndDate()
        {
            CreateAccount("Contoso");
            // "Con" is the first 3 letters of Contoso, then "-", "AC", the start position 0001,
            // "-" and year/month.
            Assert.Equal("Con-AC0001-" + YearSlashMonth(), host.Plugin.getLatestValue(configuration));

            //the platform runs one cached instance for records created at the same time on other threads
            Thread other = new Thread(() => CreateAccount("Fabrikam"));
            // A Create on another thread leaves the value built from Contoso, so what the instance
            // keeps belongs to the calling thread.
            other.Start();
            other.Join();
            Assert.Equal("Con-AC0001-" + YearSlashMonth(), host.Plugin.getLatestValue(configuration));
        }

        [Fact]
        public void CountsOnPadsAndLeavesOutWhatIsNotThere()
        {
            CreateAccount("Contoso");
            //the current position is the stored one, not the one fetched before
            host.Organization.Update(new Entity("auto_configuration", configuration.Id) { ["auto_current_position"] = "0007" });
            configuration["auto_auto_increment_by"] = 3;
            // Stored 0007 plus the increment 3 gives 10, padded to the length 4 as 0010.
            Assert.Equal("Con-AC0010-" + YearSlashMonth(), host.Plugin.getLatestValue(configuration));

            // A null is stored but dropped when read back, so counting restarts at
            // auto_start_position 0001.
            host.Organization.Update(new Entity("auto_configuration", configuration.Id) { ["auto_current_position"] = null });
            configuration["auto_auto_increment_by"] = 1;
            // With no name, the letters and their separator are left out, giving
            // AC0001-year/month.
            CreateAccount(null);
            Assert.Equal("AC0001-" + YearSlashMonth(), host.Plugin.getLatestValue(configuration));

            CreateAccount("Contoso");
            configuration["auto_main_separator"] = "select";
            configuration["auto_prefix_is_date_generate"] = true;
            configuration["auto_prefix_date_format"] = "Month,DD,YY";
            configuration["auto_prefix_is_with_date_separator"] = true;
            configuration["auto_prefix_date_separator"] = ".";
            configuration["auto_suffix_is_date_generate"] = false;
            DateTime today = DateTime.Today;
            // "select" drops the main separator, the prefix date comes after the letters as
            // abbreviated month, day and two-digit year joined by ".", and the suffix date is off.
            Assert.Equal("Con" + today.ToString("MMM") + "." + today.Day.ToString("00") + "." + (today.Year % 100).ToString("00") + "AC0001", host.Plugin.getLatestValue(configuration));
        }

        [Fact]
        public void MissingAttributeIsNotDropped()
        {
            CreateAccount("Contoso");
            configuration.Attributes.Remove("auto_main_separator");
            // The Entity indexer throws KeyNotFoundException for a missing attribute, and
            // getLatestValue lets it through.
            Assert.Throws<KeyNotFoundException>(() => host.Plugin.getLatestValue(configuration));
        }
    }
}

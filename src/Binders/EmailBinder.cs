/*
 * Holds an email trigger's polling interval, filter type and message filters in the inherited
 * value store, and moves them between that store and two other forms: an EmailTriggerConstruct,
 * and an AML reader or writer. Each Load and Save override first runs the base version, so the
 * shared server settings travel too, and then handles the three email values. In the AML form the
 * filters are one string array separated by '%', with each element converted to or from an
 * EmailFilter.
 */
#region Using Directives

using System.Collections.ObjectModel;
using System.Linq;
using BelveNex.Constructs.v11;
using BelveNex.Resources.Triggers.Email;
using BelveNex.Triggers.Email.Core;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Utilities;

#endregion

namespace BelveNex.Triggers.Email.Binders
{
    public class EmailBinder : EmailServerBinder
    {
        /// <summary>
        /// These keys are for the AML form only; the properties below use different, mixed-case
        /// keys in the inherited value store.
        /// </summary>
        private const string PPollingInterval = "POLLINGINTERVAL";
        private const string PEmailFilterType = "EMAILFILTERTYPE";
        private const string PEmailFilters = "EMAILFILTERS";


        #region Log

        public const string LogSource = "Belvenex 2022 EmailTrigger";
        public const string EmailTriggerRegPath = @"Software\Belvenex\Belvenex 2022\Triggers\EmailTrigger";

        #endregion Log

        /// <summary>
        /// The Polling interval for the server to check for new email messages.
        /// </summary>
        public int PollingInterval
        {
            get
            {
                // The value is read and written under the key "PollingInterval" with no range
                // check, so zero or negative values pass through unchanged.
                return GetInteger("PollingInterval");
            }
            set
            {
                SetValue("PollingInterval", value);
            }
        }

        /// <summary>
        /// Email Filter Type
        /// </summary>
        public EmailFilterType EmailFilterType
        {
            get { return GetValue<EmailFilterType>("EmailFilterType"); }
            set { SetValue("EmailFilterType", value); }
        }

        /// <summary>
        /// The email message and subject filters that constrain each process instance.
        /// </summary>
        public ObservableCollection<EmailFilter> EmailFilters
        {
            get { return GetValue<ObservableCollection<EmailFilter>>("EmailFilters"); }
            set { SetValue("EmailFilters", value); }
        }


        /// <summary>
        /// Constructs the EmailBinder
        /// </summary>
        public EmailBinder()
        {
        }

        /// <summary>
        /// Loads all the information in the EmailTriggerConstruct.
        /// </summary>
        public override void Load(TriggerConstruct construct)
        {
            base.Load(construct);

            // A construct that is not an EmailTriggerConstruct raises InvalidCastException only
            // after base.Load has copied the shared settings, so a failed call leaves this binder
            // partly loaded.
            var ec = construct as EmailTriggerConstruct;
            if (ec == null)
                throw new System.InvalidCastException(BelveNex.Resources.Triggers.Email.R.ErrorIncompatibleTriggerConstruct);

            this.PollingInterval = ec.PollingInterval;
            this.EmailFilterType = ec.EmailFilterType;
            this.EmailFilters = ec.EmailFilters;
        }

        /// <summary>
        /// Saves all the information from the EmailTriggerConstruct.
        /// </summary>
        public override void Save(TriggerConstruct construct)
        {
            base.Save(construct);

            // This is the same type check as in Load; the base settings are already written into
            // the construct before a wrong type is reported.
            var ec = construct as EmailTriggerConstruct;
            if (ec == null)
                throw new System.InvalidCastException(BelveNex.Resources.Triggers.Email.R.ErrorIncompatibleTriggerConstruct);

            ec.PollingInterval = this.PollingInterval;
            ec.EmailFilterType = this.EmailFilterType;
            ec.EmailFilters = this.EmailFilters;
        }

        /// <summary>
        /// Load / convert from an AmlReader into the construct members.  
        /// </summary>
        public override void Load(IAmlReader aml)
        {
            base.Load(aml);

            // Missing keys fall back to 10 and EmailFilterType.Received, the same defaults that
            // Save passes.
            PollingInterval = aml.GetIntegerDefault(PPollingInterval, 10);
            EmailFilterType = aml.GetEnumDefault(PEmailFilterType, EmailFilterType.Received);
            // A missing key yields an empty array, so EmailFilters becomes an empty collection
            // rather than null; two stored elements give two EmailFilter items.
            string[] filterString = aml.GetStringArrayDefault(PEmailFilters, '%', new string[] { });
            EmailFilters = new ObservableCollection<EmailFilter>(filterString.Select(str => str.ToEmailFilter()));
        }

        /// <summary>
        /// Save / convert from construct members into AmlWriter.
        /// </summary>
        public override void Save(IAmlWriter aml)
        {
            base.Save(aml);

            aml.SetIntegerDefault(PPollingInterval, PollingInterval, 10);
            aml.SetEnumDefault(PEmailFilterType, EmailFilterType, EmailFilterType.Received);
            // A null filter collection writes no EmailFilters entry, and reading that back through
            // Load(IAmlReader) gives an empty collection.
            if (EmailFilters != null)
                aml.SetStringArray(PEmailFilters, EmailFilters.Select(f => f.ToAmlString()).ToArray(), '%', false);
        }
    }
}

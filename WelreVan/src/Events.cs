/*
 * Plain data classes for the events the dispatcher reads from incoming XML. Each subclass of
 * MEventBase holds the fields that WelreVanEventDispatcher.ParseEvent copies from child elements,
 * and the filled object is then passed to a typed event and to the general one. Fields whose
 * element is absent in the XML stay null. List fields start out empty, so the parser can add to
 * them directly. Enum fields fall back to their Unknown member when parsing fails.
 */
using System;
using System.Collections.Generic;

namespace WelreVan
{
    public class MEventBase
    {
        /// <summary>
        /// Name is the runtime type name with its first six characters dropped, so
        /// MEventReportOpened reports "ReportOpened" and MEventBase itself reports "Base". A type
        /// name shorter than six characters makes Substring throw. The setter discards any value it
        /// is given.
        /// </summary>
        public string Name { get { return this.GetType().Name.Substring(6, this.GetType().Name.Length - 6); } set { } }  // MEvent... cut off
    }

    public class MEventFluencyLaunched : MEventBase
    {
        public string ServerName { get; set; }
        public string Port { get; set; }
    }

    /// <summary>
    /// One issuer listed in a Login event, built from the Name and Guid children of an Issuer
    /// element; either one is null when its child is absent.
    /// </summary>
    public class MEventIssuer
    {
        public string Name { get; set; }
        public string Guid { get; set; }
    }

    public class MEventLogin : MEventBase
    {
        /// <summary>
        /// The list is created here and has a private setter, so it is never null. ParseEvent fills
        /// it with Add, one entry per Issuers/Issuer element, in document order.
        /// </summary>
        public MEventLogin()
        {
            Issuers = new List<MEventIssuer>();
        }

        public string UserFullName { get; set; }
        public string DateFormatString { get; set; }
        public string TimeFormatString { get; set; }
        public List<MEventIssuer> Issuers { get; private set; }
    }

    public class MEventReportOpened : MEventBase
    {
        /// <summary>
        /// AccessionNumbers starts empty, and ParseEvent adds the text of each
        /// AccessionNumbers/AccessionNumber element, so a message without that container yields an
        /// empty list rather than null.
        /// </summary>
        public MEventReportOpened()
        {
            AccessionNumbers = new List<string>();
        }
        public List<string> AccessionNumbers { get; private set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
        public string LaunchedFrom { get; set; }
        public MEventJobType JobType { get; set; }
    }

    public class MEventReportClosed : MEventBase
    {
        public MEventReportClosed()
        {
            AccessionNumbers = new List<string>();
        }
        public List<string> AccessionNumbers { get; private set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
        public MEventJobType JobType { get; set; }
        public MEventJobState JobState { get; set; }
    }

    public class MEventReportSaved : MEventBase
    {
        public MEventReportSaved()
        {
            AccessionNumbers = new List<string>();
        }
        public List<string> AccessionNumbers { get; private set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
    }

    public class MEventAccessionAdded : MEventBase
    {
        public MEventAccessionAdded()
        {
            AccessionNumbers = new List<string>();
        }
        public List<string> AccessionNumbers { get; private set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
        /// <summary>
        /// AccessionNumber holds the single number this event is about, read from its own top-level
        /// element and kept apart from the AccessionNumbers list.
        /// </summary>
        public string AccessionNumber { get; set; }
    }

    public class MEventAccessionRemoved : MEventBase
    {
        public MEventAccessionRemoved()
        {
            AccessionNumbers = new List<string>();
        }
        public List<string> AccessionNumbers { get; private set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
        public string AccessionNumber { get; set; }
    }

    public class MEventReportStateChanged : MEventBase
    {
        public MEventReportStateChanged()
        {
            AccessionNumbers = new List<string>();
        }
        public List<string> AccessionNumbers { get; private set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
        /// <summary>
        /// Both states fall back to MEventJobState.Unknown when their element is missing or its
        /// text does not parse.
        /// </summary>
        public MEventJobState PreviousState { get; set; }
        public MEventJobState NewState { get; set; }
        public MEventJobType JobType { get; set; }
    }

    public class MEventTokenValueRequested : MEventBase
    {
        public string TokenName { get; set; }
    }

    public class MEventLogout : MEventBase
    {
    }

    /// <summary>
    /// Action, ErrorCode and ErrorString are kept as the raw element texts, without any parsing.
    /// </summary>
    public class MEventOnError : MEventBase
    {
        public string Action { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorString { get; set; }
    }
}

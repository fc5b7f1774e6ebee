namespace WelreVan
{
    // Handlers of the dispatcher's events: one per event kind, one for any event, and one for a message it cannot read.
    public delegate void MEventHandler(object sender, MEventBase e);
    public delegate void MEventFluencyLaunchedHandler(object sender, MEventFluencyLaunched e);
    public delegate void MEventLoginHandler(object sender, MEventLogin e);
    public delegate void MEventReportOpenedHandler(object sender, MEventReportOpened e);
    public delegate void MEventReportClosedHandler(object sender, MEventReportClosed e);
    public delegate void MEventReportSavedHandler(object sender, MEventReportSaved e);
    public delegate void MEventAccessionAddedHandler(object sender, MEventAccessionAdded e);
    public delegate void MEventAccessionRemovedHandler(object sender, MEventAccessionRemoved e);
    public delegate void MEventReportStateChangedHandler(object sender, MEventReportStateChanged e);
    public delegate void MEventTokenValueRequestedHandler(object sender, MEventTokenValueRequested e);
    public delegate void MEventLogoutHandler(object sender, MEventLogout e);
    public delegate void MEventOnErrorHandler(object sender, MEventOnError e);
    public delegate void MEventUnknownHandler(object sender, string e);

    // Job type and state as the reporting program names them; a name not listed here parses as Unknown.
    public enum MEventJobType
    {
        Unknown
    }

    public enum MEventJobState
    {
        Unknown
    }
}

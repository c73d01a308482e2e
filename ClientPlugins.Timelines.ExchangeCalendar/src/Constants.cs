namespace ClientPlugins.Timelines.ExchangeCalendar {
  public class Constants
  {
    /// <summary>
    /// The source and timeline type use the same name.
    /// </summary>
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";

    /// <summary>
    /// Timeline properties of the on-premises account: its user name and its password as the
    /// host's password protector (IPE) encrypted it.
    /// </summary>
    public const string ExchangeOnPremisesSettingsUsername = "ExchangeOnPremisesSettingsUsername";
    public const string ExchangeOnPremisesSettingsEncryptedPassword = "ExchangeOnPremisesSettingsEncryptedPassword";

    /// <summary>
    /// Name and source id of the one group that holds every event when calendars are not grouped.
    /// </summary>
    public const string AllEventsGroupDisplay = "All events";
  }
}

namespace ClientPlugins.Timelines.ExchangeCalendar {
  public class ExchangeCalendarLoaderPluginConstants
  {
    /// <summary>
    /// The source and timeline type use the same name.
    /// </summary>
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
  }
}

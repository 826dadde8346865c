/*
 * Ways to group the monitored high-noise trend: hourly, seven-day day/night, daily.
 */
namespace ValdeNo.Presentation.Statistics;

public enum MonitoredHighNoiseTrendMode
{
    Hourly,
    SevenDayDayNight,
    Daily
}

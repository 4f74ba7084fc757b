/*
 * Holds the logging options bound from the configuration section given to AddLogging.
 */
namespace Quasar.Common.Logging;

public class Settings
{
    public string ApplicationName { get; set; }
    public string FilePath { get; set; }
    public string SeqServerUrl { get; set; }
    public string SeqApiKey { get; set; }
}

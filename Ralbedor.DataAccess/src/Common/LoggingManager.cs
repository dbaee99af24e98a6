using log4net;
using log4net.Config;

namespace Ralbedor.Common
{
    /// <summary>
    /// The one logger of the add-in and its libraries; configured from the host's config file when present.
    /// </summary>
    public static class LoggingManager
    {
        public static ILog Log { get; } = LogManager.GetLogger("Ralbedor");

        static LoggingManager()
        {
            XmlConfigurator.Configure();
        }
    }
}

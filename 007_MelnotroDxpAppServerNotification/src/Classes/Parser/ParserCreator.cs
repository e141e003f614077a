/*
 * Each call returns a new VcsParser as the parsing strategy.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Classes.Parser
{
    public class ParserCreator
    {
        public static IParsingStrategy Create()
        {
            return new VcsParser();
        }
    }
}

/*
 * Delegate that answers a named request through its out response string.
 */
namespace DraneRia.Utils
{
    public delegate void BrowserQueryHandler(object sender, string name, string request, out string response);
}

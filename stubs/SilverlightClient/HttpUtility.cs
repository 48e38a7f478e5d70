// Stand-in for Silverlight's System.Windows.Browser.HttpUtility: only the UrlEncode the library
// calls, handed on to System.Net.WebUtility.UrlEncode ("/sites/x" gives "%2Fsites%2Fx").
namespace System.Windows.Browser
{
    public static class HttpUtility
    {
        public static string UrlEncode(string s)
        {
            return System.Net.WebUtility.UrlEncode(s);
        }
    }
}

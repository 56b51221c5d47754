using System.Net;
using Renraro.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renraro.SearchEngine.Tests
{
    public class Yahoo2Tests
    {
        [Fact]
        public void SearchGivesNullWhenTheTopPageCannotBeReached()
        {
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                using (var browser = new WaitBrowser())
                {
                    var cond = new SearchCondition();
                    cond.Keywords.Add("coffee");
                    Assert.Null(new Yahoo2().Search(cond, browser));
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}

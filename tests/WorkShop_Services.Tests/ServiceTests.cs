/*
 * Two smoke tests against the running service: the Test call answers "value", and a wrong token
 * gets "In-Valid" from IList_Data but "404" from GetInspectionList.
 */
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void Test_answers_value()
        {
            Assert.Equal("value", Get("Test"));
        }

        [Fact]
        public void A_wrong_token_is_refused_before_the_database()
        {
            Assert.Equal("In-Valid", Get("IList_Data", ("table", "city"), ("token", "wrong")));
            Assert.Equal("404", Get("GetInspectionList", ("Token", "wrong")));
        }
    }
}

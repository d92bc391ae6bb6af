using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Records that several areas' tests need, created through the service's own operations.
    public static class Fixtures
    {
    }
}

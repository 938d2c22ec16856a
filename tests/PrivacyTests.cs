using Xunit;

namespace CareDesk.Tests;

public class PrivacyTests
{
    [Fact]
    public void SelfTestRemovesOnlyTrackersAndOnlyTheChosenNotification() => Privacy.SelfTest();
}

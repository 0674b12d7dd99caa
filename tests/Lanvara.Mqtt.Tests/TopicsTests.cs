/*
 * Runs Topics calls as script text through Host and compares the printed "=> True" or "=> False"
 * result, checking wildcard matching and name and filter validation.
 */
namespace Lanvara.Mqtt.Tests;

public class TopicsTests
{
    [Fact]
    public void ScriptValidatesAndMatchesTopics()
    {
        var host = new Host();
        Assert.Equal("=> True", host.Run("Topics.Matches(\"a/b\", \"a/+\")"));
        // The topic name comes first and the filter second, so swapping them gives False.
        Assert.Equal("=> False", host.Run("Topics.Matches(\"a/+\", \"a/b\")"));
        // A $share/group prefix is set aside before matching, so a/# is what gets matched.
        Assert.Equal("=> True", host.Run("Topics.Matches(\"a/b\", \"$share/group/a/#\")"));
        // A leading # wildcard does not match topics that begin with $.
        Assert.Equal("=> False", host.Run("Topics.Matches(\"$SYS/load\", \"#\")"));
        Assert.Equal("=> True", host.Run("Topics.IsValidFilter(\"$share/group/a/+\")"));
        Assert.Equal("=> False", host.Run("Topics.IsValidName(\"a/+\")"));
    }
}

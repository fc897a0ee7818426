/*
 * Unit tests for two helpers. The dictionary AddRange extension overwrites keys already present
 * and adds new ones. DialogRequest.AssistantSessionId yields the GUID parsed from the "phone"
 * output entry, or Guid.Empty when that entry is not a GUID or there is no output.
 */
using BralaRex.Common.Extensions;
using BralaRex.Common.Models.Requests;

namespace BralaRex.Tests;

public class CommonTests
{
    [Fact]
    public void AddRange_ReplacesExistingKeyAndAddsNewOne()
    {
        IDictionary<string, int> target = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 };

        target.AddRange(new Dictionary<string, int> { ["b"] = 20, ["c"] = 3 });

        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 20, ["c"] = 3 }, target);
    }

    [Fact]
    public void AssistantSessionId_ReadsGuidFromPhoneOutput()
    {
        var id = Guid.NewGuid();

        Assert.Equal(id, new DialogRequest { Output = new() { ["phone"] = id.ToString() } }.AssistantSessionId);
        Assert.Equal(Guid.Empty, new DialogRequest { Output = new() { ["phone"] = "+70000000000" } }.AssistantSessionId);
        Assert.Equal(Guid.Empty, new DialogRequest().AssistantSessionId);
    }
}

/*
 * Checks that a fresh SceneConfiguration validates, then fails once two build scenes share index
 * 0, and fails again when the default game scene names no listed scene.
 */
using UnityEngine;
using Xunit;

public class SceneConfigurationTests
{
    [Fact]
    public void ValidateConfiguration_RefusesDuplicateIndexAndMissingDefaultScene()
    {
        var config = ScriptableObject.CreateInstance<SceneConfiguration>();
        Assert.True(config.ValidateConfiguration());

        config.buildScenes[1].buildIndex = 0;
        Assert.False(config.ValidateConfiguration());

        config.buildScenes[1].buildIndex = 1;
        config.defaultGameScene = "Nowhere";
        Assert.False(config.ValidateConfiguration());
    }
}

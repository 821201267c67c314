/// <summary>
/// The panels GameScenePrefab.ShowUIPanel switches between
/// </summary>
public enum UIPanel
{
    Mining,
    Shop,
    Faction,
    Inventory,
    Settings
}

namespace ViewSync
{
    /// <summary>
    /// How tightly the live 3D view is zoomed around the active plan's region.
    /// </summary>
    public enum ViewSyncZoomLevel
    {
        VERY_TIGHT,
        TIGHT,
        STANDARD,
        LOOSE,
        VERY_LOOSE
    }
}

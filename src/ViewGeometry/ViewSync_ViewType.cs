namespace ViewSync.ViewGeometry
{
    /// <summary>
    /// The name-based classification of an open view (see AvailableView).
    /// </summary>
    public enum ViewSync_ViewType
    {
        NS,
        EW,
        Level,
        View3D,
        Unknown
    }
}

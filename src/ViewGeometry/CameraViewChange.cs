namespace ViewSync.ViewGeometry
{
    /// <summary>
    /// The zoom change of the lead view since the last recorded corners.
    /// </summary>
    public struct CameraViewChange
    {
        public double ChangeInZoomRatio;
        public bool HasChanged;
    }
}

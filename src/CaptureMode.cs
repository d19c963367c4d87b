namespace WelsaTec.Capture
{
    public enum CaptureMode
    {
        Region,
        FullScreen,
        Monitor,
        ActiveWindow,
        Window,
        FixedRegion,
        LastRegion,
        Scrolling,
        ScrollingHorizontal,
        RecordGif,
        RecordMp4
    }
}

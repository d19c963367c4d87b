namespace WelsaTec.Capture
{
    public enum EditTool
    {
        Crop,
        Arrow,
        Line,
        Rectangle,
        Ellipse,
        Pen,
        Highlight,
        Text,
        Step,
        Blur,
        Pixelate,
        Redact,
        ColorPicker,
        Measure
    }
}

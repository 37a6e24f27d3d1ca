namespace ConfiguratorHelper;

public static class LabelExtensions
{
    /// <summary>
    /// Sets the label's text and shows or hides it.
    /// </summary>
    public static void SetLabel(this Label label, bool isVisible, string text)
    {
        label.Text = text;
        label.Visible = isVisible;
    }
}

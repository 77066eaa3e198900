/// <summary>
/// A SettingEntry of kind 1 that holds a SettingData, a text string and an enabled flag. Each is
/// read and written through plain get and set methods with no checks.
/// </summary>
internal sealed class TextSettingEntry : SettingEntry
{
    private SettingData data;
    private string text;
    private bool enabled;

    public SettingData GetData()
    {
        return data;
    }

    public void SetData(SettingData value)
    {
        data = value;
    }

    public string GetText()
    {
        return text;
    }

    public void SetText(string value)
    {
        text = value;
    }

    public bool GetEnabled()
    {
        return enabled;
    }

    public void SetEnabled(bool value)
    {
        enabled = value;
    }

    public override byte Kind
    {
        get
        {
            return 1;
        }
    }
}

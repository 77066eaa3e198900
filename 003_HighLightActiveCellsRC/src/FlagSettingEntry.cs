/// <summary>
/// A SettingEntry of kind 0 that holds one string, read and written through GetText and SetText.
/// </summary>
internal sealed class FlagSettingEntry : SettingEntry
{
    private string text;

    public string GetText()
    {
        return text;
    }

    public void SetText(string value)
    {
        text = value;
    }

    public override byte Kind
    {
        get
        {
            return 0;
        }
    }
}

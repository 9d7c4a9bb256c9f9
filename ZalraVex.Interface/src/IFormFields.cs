namespace ZalraVex.Interface
{
    /// <summary>
    /// A form shown on a device: a title, a message and up to four buttons; Result is the button
    /// pressed (1 to 4), 0 for none.
    /// </summary>
    public interface IFormFields
    {
        string Title { get; set; }
        string Message { get; set; }
        string Button1Text { get; set; }
        string Button2Text { get; set; }
        string Button3Text { get; set; }
        string Button4Text { get; set; }
        int Result { get; set; }
    }
}

namespace CipEiServerWpf.Interfaces
{
    /// <summary>
    /// A screen of the desktop front end (WPF), shown as a dialog. No screen is built here.
    /// </summary>
    public interface ICipScreen
    {
        bool? ShowDialog();
    }
}

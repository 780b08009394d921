namespace Drawio
{
    /// <summary>
    /// What drives a drawing view (Driver).
    /// </summary>
    public interface IDriver
    {
    }
}

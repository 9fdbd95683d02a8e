namespace Briretro.BLL.Context
{
    /// <summary>
    /// Declares no members; cache manager constructors take an instance of it.
    /// </summary>
    public interface IContextData
    {
    }
}

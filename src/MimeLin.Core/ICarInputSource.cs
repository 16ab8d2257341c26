/*
 * Contract for anything that yields a CarInput on request.
 */
namespace MimeLin.Core
{
    public interface ICarInputSource
    {
        CarInput ReadInput();
    }
}

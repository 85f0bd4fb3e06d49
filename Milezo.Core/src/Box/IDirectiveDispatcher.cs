/*
 * Contract that turns a RequestHeader into a DispatchResult.
 */
namespace Milezo.Core.Box;

public interface IDirectiveDispatcher {
    DispatchResult Dispatch(RequestHeader header);
}

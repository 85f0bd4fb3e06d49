namespace Milezo.Core.Box;

/// <summary>
/// The current box channel, which callers can change, and the channel that holds the monopoly
/// (M ON), if any.
/// </summary>
public interface IBoxChannelContext {
    string CurrentBoxChannel { get; set; }

    string MonoChannel { get; }
}

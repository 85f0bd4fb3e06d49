namespace Milezo.Core.Box;

/// <summary>
/// The current box channel, which callers can change, and a fixed mono channel.
/// </summary>
public interface IBoxChannelContext {
    string CurrentBoxChannel { get; set; }

    string MonoChannel { get; }
}

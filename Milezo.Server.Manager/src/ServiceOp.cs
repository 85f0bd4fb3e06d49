namespace Milezo.Server.Manager;

// Длительная операция над службой.
internal enum ServiceOp
{
    Start,
    Stop,
    Restart,
    Reinstall
}

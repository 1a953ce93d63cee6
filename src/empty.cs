/// <summary>
/// Declares three contracts: a provider returns a channel object, and a separate one offers a
/// parameterless refresh.
/// </summary>
interface ILicenseChannelProvider
{
ILicenseChannel GetChannel();
}
interface IRefreshable
{
void Refresh();
}
interface ILicenseChannel
{
bool IsAvailable();
object Receive();
void Reset();
}

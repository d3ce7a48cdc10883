using CommunityToolkit.Mvvm.Messaging.Messages;

namespace DalveLio.UI.Message;

/// <summary>
/// Asks whether the app may exit. The main window answers it: true at once when nothing is
/// installing, otherwise the answer of the exit warning popup.
/// </summary>
public class AppExitRequestMessage : AsyncRequestMessage<bool>
{
}

/*
 * Internal contract for a popup helper that reports whether it is open and can be invalidated,
 * updated, opened or closed.
 */
namespace DalveLio.UI.IxtelinControls;

internal interface IPopupPlugin
{
    bool IsOpen { get; }

    void Invalid();
    void Update();
    void Open();
    void Close();
}

/*
 * Internal contract for a text helper that reports whether it needs an update and can be
 * invalidated or updated.
 */
namespace DalveLio.UI.Language.Attached;

internal interface ITextPlugin
{
    bool IsNeedUpdate { get; }

    void Invalid();
    void Update();
}

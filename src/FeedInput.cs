using ProjectM;
using Unity.Entities;

namespace VeinControl;

internal static partial class FeedInput
{
    private static InputEdit DecideWhileFeeding(World world, FeedInfo info, SyncedInputState s) => default;
    private static InputEdit DecideNotFeeding(World world, EntityManager em, Entity local, SyncedInputState s, int now) => default;
}

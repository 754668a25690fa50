using ProjectM;
using Unity.Entities;

namespace VeinControl;

// =============================================================================================
//  The input decisions: the feed keys and Interact while not feeding, the spare keys during a
//  bite.
// =============================================================================================

internal static partial class FeedInput
{
    private static bool FeedKeyDown => VeinControlConfig.FeedKey.IsDown() || VeinControlConfig.FeedKeyAlt.IsDown();
    private static bool FeedKeyHeld => VeinControlConfig.FeedKey.IsHeld() || VeinControlConfig.FeedKeyAlt.IsHeld();

    /// <summary>
    /// Interact on a wounded enemy is held back; the feed keys bite with an injected Interact.
    /// </summary>
    private static InputEdit DecideNotFeeding(World world, EntityManager em, Entity local, SyncedInputState s, int now)
    {
        InputEdit edit = OwedUps();
        if (!VeinControlConfig.SeparationActive)
        {
            ResetPressState();
            return edit;
        }

        Util.TryGetInteractor(em, local, out Interactor it);
        bool vbloodNeedsFeedKey = VeinControlConfig.RequireFeedKeyForVBlood.Value;
        bool separated = Util.IsSeparatedFeedTarget(world, em, it.Target, it.InteractAbilityGuid, vbloodNeedsFeedKey);
        bool feedable = !Util.IsNull(it.Target) && em.Exists(it.Target) && Util.IsFeedAbility(world, em, it.InteractAbilityGuid);
        DiagTarget(world, em, it, feedable, separated);

        // Without a server part nothing catches a bite that slips through, so strict mode keeps
        // Interact from ever reaching the game next to a wounded enemy.
        bool fallThrough = VeinControlConfig.AllowInteractFallThrough.Value &&
                           !(VeinControlConfig.StrictInteractWithoutServerMod.Value && !ClientLink.ServerPresent(world));
        bool interactHeld = Util.Has(s.InputsPressed, Util.Interact);

        if (Util.Has(s.InputsDown, Util.Interact) && separated) _heldBack = true;
        if (_heldBack)
        {
            if (!interactHeld)
            {
                // Released: its Up is dropped too, so the game never sees any part of the press.
                _heldBack = false;
                edit.Remove |= Util.Interact;
            }
            else if (fallThrough && !separated)
            {
                // The mask moved the target on to the next object: the press acts on it now.
                _heldBack = false;
                edit.AddDown |= Util.Interact;
                edit.AddPressed |= Util.Interact;
            }
            else
            {
                edit.Remove |= Util.Interact;
                // Here fall-through means the target is still separated: hide it once more.
                if (fallThrough)
                    FeedMask.Activate(world, em, local, now + MaskTailFrames, vbloodNeedsFeedKey);
            }
        }
        // The mask lasts as long as Interact is held, so the target stays the object reached.
        if (interactHeld) FeedMask.KeepAlive(now + MaskTailFrames);

        if (FeedKeyDown)
        {
            // A masked target is not feedable: lift the mask and bite once the game targets it again.
            if (FeedMask.On)
            {
                FeedMask.Restore(em, "feed key");
                _pendingFeedPress = true;
            }
            else if (feedable) _feedInject = true;
        }
        else if (_pendingFeedPress)
        {
            // The bite waits for the game to target the unit again, and only while the key is held.
            if (!FeedKeyHeld) _pendingFeedPress = false;
            else if (feedable)
            {
                _pendingFeedPress = false;
                _feedInject = true;
            }
        }

        if (_feedInject)
        {
            _feedInject = false;
            // Only a server part that greeted knows the marker; others get a plain Interact.
            _feedMarker = ClientLink.ServerPresent(world) ? Protocol.BiteMarker : Util.None;
            edit.AddDown |= Util.Interact | _feedMarker;
            edit.AddPressed |= Util.Interact | _feedMarker;
            _interactUpNext = true;
            VeinControlConfig.Diag($"feed key: bite on {Util.Describe(world, em, it.Target)}");
        }
        return edit;
    }

    /// <summary>
    /// During a spareable bite each spare key sends one Interrupt press; other bites keep the
    /// game's input.
    /// </summary>
    private static InputEdit DecideWhileFeeding(World world, FeedInfo info, SyncedInputState s)
    {
        InputEdit edit = OwedUps();
        // The press that started the bite must be let go before a feed key may spare it.
        if (!_wasFeeding) _toggleArmed = false;
        if (!FeedKeyHeld) _toggleArmed = true;

        if (info.IsRevive || info.VBlood || !VeinControlConfig.SpareActive || !ClientLink.ServerAllowsSpare(world))
            return edit;

        string source = null;
        if (!VeinControlConfig.UseInterruptAbilityCastKey.Value)
            edit.Remove |= Util.Interrupt;
        // The game's own key is already in the input, so nothing is added for it.
        else if (Util.Has(s.InputsDown, Util.Interrupt))
            source = "Interrupt Ability Cast key";

        if (source == null)
        {
            if (VeinControlConfig.CancelFeedKey.IsDown()) source = "CancelFeedKey";
            else if (VeinControlConfig.AllowFeedKeyToggleCancel.Value && _toggleArmed && FeedKeyDown) source = "feed key";
            // The Interrupt goes beside the Primary press; the swing after it is what the grace covers.
            else if (VeinControlConfig.AllowPrimaryAttackCancel.Value && Util.Has(s.InputsDown, Util.Primary)) source = "Primary";
            if (source == null) return edit;

            edit.AddDown |= Util.Interrupt;
            edit.AddPressed |= Util.Interrupt;
            _interruptUpNext = true;
        }
        VeinControlConfig.Diag($"spare request ({source})");
        return edit;
    }

    /// <summary>The Ups owed by presses injected in earlier frames, even if the bite has ended.</summary>
    private static InputEdit OwedUps()
    {
        InputEdit edit = default;
        if (_interactUpNext) edit.AddUp |= Util.Interact | _feedMarker;
        if (_interruptUpNext) edit.AddUp |= Util.Interrupt;
        _interactUpNext = _interruptUpNext = false;
        return edit;
    }
}

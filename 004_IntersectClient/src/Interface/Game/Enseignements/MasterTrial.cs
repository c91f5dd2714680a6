using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Enums;
using Intersect.Framework.Core;
using CustomColors = Intersect.CustomColors;

namespace Intersect.Client.Interface.Game.Enseignements;

/// <summary>
///     L'épreuve maîtresse reçue du serveur : sa matière, son temps, et son résultat.
///     Le client en tient la trace pour le compte à rebours et pour la suite logique
///     proposée après un succès.
/// </summary>
internal static class MasterTrial
{
    /// <summary>
    /// Base lifetime of a result overlay; ResultDurationMs stretches it to 10 s when a next step is
    /// shown so the suggestion can be read.
    /// </summary>
    private const int ResultMs = 6_000;

    /// <summary>
    /// Client clock reading when the trial state arrived; RemainingMs counts down from the server's
    /// figure relative to this.
    /// </summary>
    private static long _receivedAt;
    private static long _resultAt;

    /// <summary>L'épreuve en cours, ou <see langword="null"/> hors épreuve.</summary>
    public static TeachingTrialPacket? Current { get; private set; }

    /// <summary>Le résultat reçu, affiché quelques secondes en surimpression.</summary>
    public static TeachingTrialResultPacket? Result { get; private set; }

    /// <summary>La voie suivante proposée après un succès, le cas échéant.</summary>
    public static string? NextStep { get; private set; }

    private static long ResultDurationMs => NextStep is not null ? 10_000 : ResultMs;

    public static bool InTrial => Current is not null;

    /// <summary>
    /// Server remaining time minus local time since receipt, floored at zero. Example: 30 000 ms
    /// sent, 4 500 ms elapsed gives 25 500; never negative once overdue.
    /// </summary>
    public static long RemainingMs =>
        Current is { } trial ? Math.Max(0, trial.RemainingMs - (Timing.Global.MillisecondsUtc - _receivedAt)) : 0;

    public static void OnState(TeachingTrialPacket packet)
    {
        // An empty or null trial id means the server ended the trial, so Current becomes null and
        // InTrial turns false.
        Current = string.IsNullOrEmpty(packet.TrialId) ? null : packet;
        _receivedAt = Timing.Global.MillisecondsUtc;
    }

    public static void OnResult(TeachingTrialResultPacket packet)
    {
        Result = packet;
        _resultAt = Timing.Global.MillisecondsUtc;
        // Clearing the trial here stops the countdown as soon as a result arrives, even without a
        // later empty state packet.
        Current = null;
        // NextStep must be set before ResultVisible or ResultFade run, since both read
        // ResultDurationMs, which depends on it.
        NextStep = packet.Success ? TeachingTrialSteps.AfterSuccess(Globals.Me, packet.TrialId) : null;

        // La suite logique se propose aussi au fil du texte, où elle restera relue.
        if (NextStep is not null)
        {
            ChatboxMsg.AddMessage(
                new ChatboxMsg(NextStep, CustomColors.Alerts.Info, ChatMessageType.StatusChannels)
            );
        }
    }

    /// <summary>Indique si l'on doit afficher une surimpression, et son âge.</summary>
    public static bool ResultVisible(out long elapsedMs)
    {
        // Elapsed time is computed even with no result; callers must check the return value before
        // using it.
        elapsedMs = Timing.Global.MillisecondsUtc - _resultAt;

        return Result is not null && elapsedMs < ResultDurationMs;
    }

    /// <summary>Opacité d'apparition et de disparition d'une surimpression.</summary>
    public static float ResultFade(long elapsedMs) =>
        Math.Clamp(Math.Min(elapsedMs / 250f, (ResultDurationMs - elapsedMs) / 600f), 0, 1);

    /// <summary>Le temps restant, en minutes:secondes.</summary>
    public static string Clock(long milliseconds)
    {
        // Rounds up so the clock never shows 0:00 while time remains. Example: 61 001 ms becomes
        // 62 s, shown as "1:02".
        int seconds = (int)Math.Ceiling(milliseconds / 1000d);

        return $"{seconds / 60}:{seconds % 60:00}";
    }
}

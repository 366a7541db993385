/*
 * Guards a match against its frozen seats changing: the first valid set is stored, and every later
 * call succeeds only with an identical set.
 */
using System;
using ChessMelee.Core;

/// <summary>Holds the first frozen-seat set of a match; a later set must be the same one.</summary>
public sealed class MatchSeatRegistry
{
    private bool _hasSeats;
    private FrozenSeatAssignment _seats;

    public bool TryFreeze(FrozenSeatAssignment seats, out string error)
    {
        // An invalid set is refused before the first-freeze branch, so it can never become the
        // stored one.
        if (!seats.IsValid)
        {
            error = "Frozen seats are invalid.";
            return false;
        }

        if (!_hasSeats)
        {
            _seats = seats;
            _hasSeats = true;
            error = string.Empty;
            return true;
        }

        // All five fields must match, user ids compared ordinally, so a version change with the
        // same actors still counts as a change.
        if (seats.BlackActor != _seats.BlackActor ||
            seats.WhiteActor != _seats.WhiteActor ||
            seats.Version != _seats.Version ||
            !string.Equals(seats.BlackUserId, _seats.BlackUserId, StringComparison.Ordinal) ||
            !string.Equals(seats.WhiteUserId, _seats.WhiteUserId, StringComparison.Ordinal))
        {
            error = $"Frozen seats changed: black={_seats.BlackActor}/{_seats.BlackUserId}, " +
                    $"white={_seats.WhiteActor}/{_seats.WhiteUserId}, version={_seats.Version}.";
            return false;
        }

        error = string.Empty;
        return true;
    }
}

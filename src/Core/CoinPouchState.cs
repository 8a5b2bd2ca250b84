/*
 * Clamps coin pouch amounts: TryRead parses a stored balance, and Deposit and Withdraw return how
 * many coins may move, keeping a balance between zero and the capacity.
 */
using System;
using System.Globalization;

namespace GearAndStorage.Core;

public static class CoinPouchState
{
    public const int StackSize = 10_000;
    public const string BalanceKey = "GearAndStorage.pouch.coins.v1";
    public static readonly int[] Capacities = { 10_000, 20_000, 30_000, 40_000, 50_000, 60_000, 80_000, 100_000 };

    public static bool TryRead(string? value, out int balance)
    {
        balance = 0;
        // A missing value counts as an empty pouch. Text with a sign or spaces, or a number above
        // 100,000, is rejected.
        return value == null || int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out balance) && balance >= 0 && balance <= 100_000;
    }

    public static int Deposit(int balance, int capacity, int offered) =>
        Math.Min(Math.Max(0, offered), Math.Max(0, capacity - balance));

    public static int Withdraw(int balance, int requested) =>
        Math.Min(Math.Max(0, balance), Math.Max(0, requested));
}

// Drives one dispenser through the library: `571 com1` for SendCard, `580 COM2` for SendCard580.
using System;
using Prisavia.TouchActiveXLQ;

string message;
// Only the exact text "580" selects SendCard580; any other first argument, such as "571", falls
// through to SendCard, and args[1] is the port name in both cases.
if (args[0] == "580")
{
    Console.WriteLine($"ReadyRFCard: {SendCard580.ReadyRFCard(args[1], out message)} {message}");
    // The three tracks and the message are printed even when the read returns false.
    bool read = SendCard580.ReadMCCard(out var track1, out var track2, out var track3, out message);
    Console.WriteLine($"ReadMCCard: {read} {message}\n  track 1: {track1}\n  track 2: {track2}\n  track 3: {track3}");
    Console.WriteLine($"HoldOutCard: {SendCard580.HoldOutCard(out message)} {message}");
    // Closes the port that ReadyRFCard opened.
    Console.WriteLine($"CloseSendCardCom: {SendCard580.CloseSendCardCom()}");
}
else
{
    Console.WriteLine($"ReadyRFCard: {SendCard.ReadyRFCard(args[1], out message)} {message}");
    Console.WriteLine($"HoldOutCard: {SendCard.HoldOutCard(out message)} {message}");
    // Closes the port that ReadyRFCard opened.
    Console.WriteLine($"CloseSendCardCom: {SendCard.CloseSendCardCom()}");
}

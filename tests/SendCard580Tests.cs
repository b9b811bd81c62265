/*
 * Checks SendCard580 against a file named COM580 that OpenBox fills with card records before
 * opening the port of that name. Each record is one line whose three tracks are separated by '|'.
 * The tests fix the order a card follows: MoveCard brings the next record into the reader, then
 * ReadMCCard, HoldOutCard or BackCard acts on it. ReadMCCard and HoldOutCard fail when the reader
 * is empty. Each command is also checked for the message it gives while the port is closed.
 */
using System;
using System.IO;
using Prisavia.TouchActiveXLQ;
using Xunit;

// SendCard580 on the CRT-580 stand-in. Its port handle is static, so these tests stay in one class.
public class SendCard580Tests
{
    /// <summary>
    /// The three tracks are joined by '|'; ReadsTheThreeTracks shows them coming back as "%B1234?",
    /// ";5678=90?" and ";777?".
    /// </summary>
    const string Card = "%B1234?|;5678=90?|;777?";

    /// <summary>
    /// Writes the records to the file behind the port name, so each test starts from a known box,
    /// and then opens it; the Assert stops the test here if the open fails.
    /// </summary>
    static void OpenBox(string cards)
    {
        File.WriteAllText("COM580", cards);
        Assert.True(SendCard580.OpenSendCardCom("COM580"));
    }

    [Fact]
    public void OpensAndClosesThePort()
    {
        OpenBox(Card);
        Assert.True(SendCard580.CloseSendCardCom());
        // A second close returns false, and a port name with no file behind it cannot be opened.
        Assert.False(SendCard580.CloseSendCardCom());
        Assert.False(SendCard580.OpenSendCardCom("COM580none"));
    }

    [Fact]
    public void ResetsOnlyAnOpenPort()
    {
        OpenBox(Card);
        Assert.True(SendCard580.InitSendCard(out var message));
        Assert.Equal("成功初始化", message);
        SendCard580.CloseSendCardCom();
        Assert.False(SendCard580.InitSendCard(out message));
        // After the close, InitSendCard fails with its own message, not with the closed-port text
        // that CommandsFailBeforeThePortIsOpen expects from the other commands.
        Assert.Equal("初始化失败：不能连接发卡设备-1", message);
    }

    [Fact]
    public void BlocksAndAllowsIntake()
    {
        OpenBox(Card);
        Assert.True(SendCard580.ProhibitionCardIn(out var message));
        Assert.Equal("禁止进卡 OK", message);
        Assert.True(SendCard580.AllowCardIn(out message));
        Assert.Equal("允许进卡 OK", message);
    }

    [Fact]
    public void MovesACardToTheReader()
    {
        OpenBox(Card);
        Assert.True(SendCard580.MoveCard(out var message));
        Assert.Equal("移动卡到读卡区 OK", message);
        // With an empty box MoveCard still returns true; only the message shows that no card
        // moved.
        OpenBox("");
        Assert.True(SendCard580.MoveCard(out message));
        Assert.Equal("命令不能执行", message);
    }

    [Fact]
    public void IssuesTheCardInTheReader()
    {
        OpenBox(Card + "\n" + Card);
        Assert.True(SendCard580.MoveCard(out _));
        Assert.True(SendCard580.HoldOutCard(out var message));
        Assert.Equal("移卡到出卡口 OK", message);
        // The second record was never moved into the reader, so the second HoldOutCard has no card
        // to issue and fails.
        Assert.False(SendCard580.HoldOutCard(out message));
        Assert.Equal("移动卡到RF出口错误：不能连接发卡设备", message);
    }

    [Fact]
    public void RetainsTheCardInTheRejectBin()
    {
        OpenBox(Card);
        Assert.True(SendCard580.MoveCard(out _));
        Assert.True(SendCard580.BackCard(out var message));
        Assert.Equal("移卡到回收箱 OK", message);
        // BackCard emptied the reader, so the read now fails.
        Assert.False(SendCard580.ReadMCCard(out _, out _, out _, out _));
    }

    [Fact]
    public void ReadsTheThreeTracks()
    {
        OpenBox(Card + "\n%B1234?||;777?");
        // No MoveCard has run yet, so the reader is empty and the read fails even though the box
        // holds cards.
        Assert.False(SendCard580.ReadMCCard(out _, out _, out _, out var message));
        Assert.Equal("Mag-Card Read Error", message);
        Assert.True(SendCard580.MoveCard(out _));
        Assert.True(SendCard580.ReadMCCard(out var track1, out var track2, out var track3, out message));
        Assert.Equal(("%B1234?", ";5678=90?", ";777?", "Mag-Card Read OK"), (track1, track2, track3, message));
        Assert.True(SendCard580.BackCard(out _));
        Assert.True(SendCard580.MoveCard(out _));
        Assert.True(SendCard580.ReadMCCard(out track1, out track2, out track3, out _));
        // The second record has an empty middle track, which comes back as the error text plus a
        // newline, while the read itself still returns true.
        Assert.Equal(("%B1234?", "Read/Parity Error" + Environment.NewLine, ";777?"), (track1, track2, track3));
    }

    [Fact]
    public void ReadyRFCardLeavesTheCardInTheReader()
    {
        File.WriteAllText("COM580", Card);
        // ReadyRFCard opens the port and moves a card into the reader, so the read works without a
        // separate MoveCard.
        Assert.True(SendCard580.ReadyRFCard("COM580", out _));
        Assert.True(SendCard580.ReadMCCard(out var track1, out _, out _, out _));
        Assert.Equal("%B1234?", track1);
        Assert.False(SendCard580.ReadyRFCard("COM580none", out var message));
        // A failed open returns false and leaves the message empty.
        Assert.Equal("", message);
    }

    [Fact]
    public void CommandsFailBeforeThePortIsOpen()
    {
        SendCard580.CloseSendCardCom();
        Assert.False(SendCard580.ProhibitionCardIn(out var message));
        Assert.Equal("禁止进卡出错：串口还没有打开", message);
        Assert.False(SendCard580.AllowCardIn(out message));
        Assert.Equal("允许前端进卡错误：串口还没有打开", message);
        Assert.False(SendCard580.MoveCard(out message));
        Assert.Equal("移动卡到读卡地址错误：串口还没有打开", message);
        Assert.False(SendCard580.HoldOutCard(out message));
        Assert.Equal("移动卡到RF出口错误：串口还没有打开", message);
        Assert.False(SendCard580.BackCard(out message));
        Assert.Equal("移动卡到回收箱错误：串口还没有打开", message);
        Assert.False(SendCard580.ReadMCCard(out _, out _, out _, out message));
        // ReadMCCard reports the same closed-port message as HoldOutCard.
        Assert.Equal("移动卡到RF出口错误：串口还没有打开", message);
    }
}

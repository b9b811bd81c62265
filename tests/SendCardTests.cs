/*
 * Checks SendCard against a file named COM1 that holds newline-separated card records and is
 * opened through the lower-case name "com1". MoveRFCard and HoldOutCard draw on that box, and once
 * it is empty they fail with error code 10. ReadyRFCard succeeds on a filled box and fails with
 * MoveRFCard's message on an empty one. The tests also check the message each command gives while
 * the port is closed.
 */
using System.IO;
using Prisavia.TouchActiveXLQ;
using Xunit;

// SendCard on the CRT-571 stand-in. Its port handle is static, so these tests stay in one class.
public class SendCardTests
{
    // The port file is COM1: SendCard upper-cases the port that it opens.
    static void OpenBox(string cards)
    {
        File.WriteAllText("COM1", cards);
        Assert.True(SendCard.OpenSendCardCom("com1"));
    }

    [Fact]
    public void OpensAndClosesThePort()
    {
        OpenBox("card\n");
        Assert.True(SendCard.CloseSendCardCom());
        Assert.False(SendCard.CloseSendCardCom());
        Assert.False(SendCard.OpenSendCardCom("com571none"));
    }

    [Fact]
    public void ResetsTheDispenser()
    {
        OpenBox("card\n");
        Assert.True(SendCard.InitSendCard(out var message));
        Assert.Equal("INITIALIZE OK", message);
    }

    [Fact]
    public void BlocksAndAllowsIntake()
    {
        OpenBox("card\n");
        Assert.True(SendCard.ProhibitionCardIn(out var message));
        Assert.Equal("Prohibition OK", message);
        Assert.True(SendCard.AllowCardIn(out message));
        Assert.Equal("Allowed card in OK", message);
    }

    [Fact]
    public void MovesACardToTheRFPosition()
    {
        OpenBox("card\n");
        Assert.True(SendCard.MoveRFCard(out var message));
        Assert.Equal("Move RF card in OK", message);
        OpenBox("");
        // On an empty box MoveRFCard returns false with code 10, whereas SendCard580.MoveCard
        // returns true in the same case.
        Assert.False(SendCard.MoveRFCard(out message));
        Assert.Equal("移动卡到RF出口错误：错误代码：10", message);
    }

    [Fact]
    public void IssuesEachCardOfTheBoxThenFails()
    {
        OpenBox("first\n\nsecond\n");
        Assert.True(SendCard.MoveRFCard(out var message));
        Assert.True(SendCard.HoldOutCard(out message));
        Assert.Equal("Out card OK", message);
        Assert.True(SendCard.HoldOutCard(out message));
        // After one MoveRFCard, this box yields exactly two successful HoldOutCard calls, and the
        // third fails with code 10.
        Assert.False(SendCard.HoldOutCard(out message));
        Assert.Equal("出卡错误：错误代码：10", message);
    }

    [Fact]
    public void ReadyRFCardOpensResetsBlocksAndMoves()
    {
        File.WriteAllText("COM1", "card\n");
        Assert.True(SendCard.ReadyRFCard("com1", out _));
        // Emptying the file before the second call makes its move step fail, so ReadyRFCard
        // returns MoveRFCard's message.
        File.WriteAllText("COM1", "");
        Assert.False(SendCard.ReadyRFCard("com1", out var message));
        Assert.Equal("移动卡到RF出口错误：错误代码：10", message);
        Assert.False(SendCard.ReadyRFCard("com571none", out message));
        // A port that cannot be opened gives false and an empty message.
        Assert.Equal("", message);
    }

    [Fact]
    public void CommandsFailBeforeThePortIsOpen()
    {
        SendCard.CloseSendCardCom();
        Assert.False(SendCard.InitSendCard(out var message));
        // The closed-port messages share one suffix, and only the prefix names the command.
        Assert.Equal("初始化失败：串口还没有打开", message);
        Assert.False(SendCard.ProhibitionCardIn(out message));
        Assert.Equal("禁止进卡出错：串口还没有打开", message);
        Assert.False(SendCard.AllowCardIn(out message));
        Assert.Equal("允许前端进卡错误：串口还没有打开", message);
        Assert.False(SendCard.MoveRFCard(out message));
        Assert.Equal("移动卡到RF出口错误：串口还没有打开", message);
        Assert.False(SendCard.HoldOutCard(out message));
        Assert.Equal("出卡错误：串口还没有打开", message);
    }
}

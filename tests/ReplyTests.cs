/*
 * Checks how BravarioServerConnect copies a pipe reply into the data object it was given, and that
 * a long reply gets cut short. Each test starts a one-shot server thread on the main pipe, then
 * makes the client call and asserts on what the call returned or left in its object.
 */
using System;
using System.Threading;
using Xunit;

public class ReplyTests
{
    /// <summary>
    /// Serves one request on the main pipe with a fixed reply, in place of the server.
    /// </summary>
    static Thread ServeOnce(string Reply)
    {
        // The pipe is created on the calling thread, so it already exists when ServeOnce returns
        // and the client call that follows can connect.
        IntPtr Pipe = WindowsAPIFunctions.CreateNamedPipe("\\\\.\\pipe\\" + BravarioServerConnect.MainPipe, 3, 6, 1, 4096, 4096, 0, 0);
        Thread Server = new Thread(() =>
        {
            byte[] Buffer = new byte[65536];
            uint Count;
            WindowsAPIFunctions.ConnectNamedPipe(Pipe, 0);
            // The request is read and dropped; only the fixed reply matters to these tests.
            WindowsAPIFunctions.ReadFile(Pipe, Buffer, (uint)Buffer.Length, out Count, IntPtr.Zero);
            byte[] Message = System.Text.Encoding.ASCII.GetBytes(Reply);
            WindowsAPIFunctions.WriteFile(Pipe, Message, (uint)Message.Length, out Count, 0);
            WindowsAPIFunctions.DisconnectNamedPipe(Pipe);
            WindowsAPIFunctions.CloseHandle(Pipe);
        });
        Server.Start();
        return Server;
    }

    [Fact]
    public void PolicyRepliesKeepSentValuesOnlyWhereTheRulesSay()
    {
        ServeOnce("1|Number=HO-9|PolicySeq=|TotalPremium=12.50|MadeNewSequence=True|PolicyNotesX=x");
        // The reply overwrites Policy and sets TotalPremium. PolicySeq stays 4 because the reply
        // leaves it blank, and PolicyNotes stays "sent" because the reply has no such key.
        // TotalNonpremium, absent from the reply, ends as 0, and MadeNewSequence ends false
        // although the reply says True.
        CreatePolicyData Policy = new CreatePolicyData { Policy = "HO-1", PolicySeq = 4, PolicyNotes = "sent", TotalNonpremium = 3m, MadeNewSequence = true };
        BravarioServerConnect.CreatePolicy(".", Policy);
        Assert.Equal("HO-9", Policy.Policy);
        Assert.Equal(4, Policy.PolicySeq);
        Assert.Equal("sent", Policy.PolicyNotes);
        Assert.Equal(12.50m, Policy.TotalPremium);
        Assert.Equal(0m, Policy.TotalNonpremium);
        Assert.False(Policy.MadeNewSequence);

        ServeOnce("1|Result=OK");
        CreateCheckData Check = new CreateCheckData { Number = "777" };
        BravarioServerConnect.CreateCheck(".", Check);
        Assert.Equal("", Check.Number);
    }

    [Fact]
    public void ALongReplyIsCutOffAtTheBuffer()
    {
        ServeOnce("1|BuildNumber=9.1|Padding=" + new string('x', 5000));
        var Reply = BravarioServerConnect.GetBuildNumber(".", "01");
        Assert.Equal("9.1", Reply.Get("BuildNumber"));
        // The prefix is 26 characters, so 4096 - 26 = 4070 of the 5000 padding characters survive.
        Assert.Equal(4096 - "1|BuildNumber=9.1|Padding=".Length, Reply.Get("Padding").Length);
    }
}

/*
 * Helpers for mirroring a remote store. MirrorStore pulls the store into the local source for its
 * mirror folder and reports progress through ThrottledProgress. Cancellation and every other
 * exception become the tuple (-2, 0) with a reason in fail.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Elteren;

public sealed partial class MainWindow
{
    private static Action<string> LineSink(StringBuilder lines) => s => lines.AppendLine(s);

    private static bool SameStore(RemoteStore x, string addr, string user, string secret)
        => x.Url == RemoteStore.Parse(addr, user, secret, out _)?.Url;

    private static bool IsStoreGroup((string, string, string, string, int) group, RemoteStore mine)
        => group.Item1 == mine.Id;

    // 后台：列远端、镜像到本地；返回（镜像数, 远端条数），-1 = 只列不拷，-2 = 失败
    private (int, int) MirrorStore(RemoteStore s, bool all, CancellationToken token, out string fail)
    {
        // fail stays null whenever Pull returns normally.
        fail = null;
        try
        {
            return s.Pull(all, Scanner.SourceFor(s.MirrorDir), token, ThrottledProgress);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught separately so the message reads "stopped" rather than the
            // exception text.
            fail = "停了。";
            return (-2, 0);
        }
        catch (Exception ex)
        {
            fail = ex.Message;
            return (-2, 0);
        }
    }
}

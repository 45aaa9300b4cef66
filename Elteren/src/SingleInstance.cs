/*
 * Keeps one player process per logon session. TryAcquire creates a named mutex; only the process
 * that created it keeps it in _lock. A later process gets false and can call WakeFirst, which
 * signals a named event that the owner's Watch thread waits on. That thread then runs show on the
 * UI thread through the dispatcher.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace Elteren;

/// <summary>
/// 重复点快捷方式 = 重复开。
///
/// <para>
/// 一个播放器，自己开两个，没有意义：第一个实例拿住互斥量，
/// 后来的实例通过唤回信号请它把窗口唤回来，然后自己退出。
/// </para>
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The Local\ prefix scopes both names to the current logon session.
    /// </summary>
    private const string LockName = @"Local\Elteren.Desktop.界面独占";
    // 唤回要单开一把：拿不到互斥量的实例靠它把活着的那一个叫出来。
    private const string WakeName = @"Local\Elteren.Desktop.唤回";

    /// <summary>
    /// Non-null only while this process owns the mutex. When creating it failed, it stays null, so
    /// Holds is false and Watch does nothing.
    /// </summary>
    private static Mutex? _lock;
    private static EventWaitHandle? _wake;

    /// <summary>本进程是不是第一个。</summary>
    public static bool Holds => _lock is not null;

    /// <summary>
    /// 抢互斥量。拿到返回 <c>true</c>；已有实例持有则放手并返回 <c>false</c>。
    /// <para>
    /// 互斥量建不出来就按「独占」处理、继续跑，日志会写一行，提醒要查。
    /// </para>
    /// </summary>
    public static bool TryAcquire()
    {
        if (_lock is not null) return true;
        bool owned;
        try
        {
            // owned is true only when this call created the mutex; only then does the initial
            // ownership apply.
            _lock = new Mutex(true, LockName, out owned);
        }
        catch (Exception ex)
        {
            Program.Log("[instance] 互斥量建不出来，按独占处理：" + ex.Message);
            _lock = null;
            return true;
        }
        if (owned) return true;
        _lock.Dispose();
        _lock = null;
        return false;
    }

    /// <summary>
    /// 持有互斥量的实例开一道唤回通道，后台线程等信号，
    /// 收到就在界面线程上调用 <paramref name="show"/> 把窗口唤回来。
    /// </summary>
    public static void Watch(Dispatcher dispatcher, Action show)
    {
        if (!Holds) return;
        try
        {
            // If the event already exists, this opens it instead of failing.
            _wake = new EventWaitHandle(false, EventResetMode.ManualReset, WakeName, out _);
        }
        catch (Exception ex)
        {
            Program.Log("[instance] 唤回通道没建起来，再开只能手动切窗口：" + ex.Message);
            return;
        }
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    _wake!.WaitOne();
                    // Manual reset, cleared right after waking: several Set calls before this
                    // point merge into one wake.
                    _wake.Reset();
                    Program.Log("[instance] 有人又点了一次快捷方式，把窗口唤回来了");
                    // Invoke blocks this background thread until show finishes on the UI thread.
                    dispatcher.Invoke(show);
                }
            }
            catch (Exception ex)
            {
                Program.Log("[instance] 唤回通道断了：" + ex.Message);
            }
        })
        { IsBackground = true, Name = "elteren-wake" }.Start();
    }

    // ------------------------------------------------------------------
    // 唤回已有实例
    // ------------------------------------------------------------------

    /// <summary>
    /// 请活着的实例自己跳出来。找不到唤回通道（对面是老版本）就返回 <c>false</c>。
    /// </summary>
    public static bool WakeFirst()
    {
        // OpenExisting 不要求我们持有对象，直接摸对面开的那道口。
        try
        {
            // Throws when no process has created the event, and the catch turns that into false.
            using var e = EventWaitHandle.OpenExisting(WakeName);
            e.Set();
            return true;
        }
        catch (Exception ex)
        {
            Program.Log("[instance] 没找着唤回通道（对面是不带这条的老版本）：" + ex.Message);
            return false;
        }
    }
}

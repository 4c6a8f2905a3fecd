using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppLib;
using CmdBase;
using pclibCS;
using pclibCS.Database.Cache;
using pclibCS.Database.Model;
using pclibCS.External;
using pclibCS.Generated.GeneratedTables;
using serverModelLib;
using serverModelLib.Model;
using Xunit;

/// <summary>LnMain's database cache against the host stand-in. LnMain's processor and the cache are
/// process-wide, so every in-process LnMain test belongs to the collection "LnMain".</summary>
[Collection("LnMain")]
public class DbCacheTests : IDisposable
{
    readonly SampleHost host = new SampleHost();
    LnMain ln;

    public void Dispose()
    {
        if (ln != null)
            ln.Disconnect();
        host.Dispose();
    }

    class Dispatcher : ILnDispatcher
    {
        /// <summary>
        /// The delegate runs at once on the caller's thread, with no queue.
        /// </summary>
        public void BeginInvoke(object sender, Delegate method, object[] args) { method.DynamicInvoke(args); }
    }

    class ReadLifts : ICommonCmd
    {
        public IList<LIFT> Lifts;
        /// <summary>
        /// Reads every LIFT through the command's repository and returns 0, which the test then
        /// expects as Run's result.
        /// </summary>
        public int Run(CommonCmd cmd, CommonOptions options) { Lifts = cmd.GetItems(cmd.GetRepository<LIFT>()); return 0; }
    }

    LnMain Login(bool useDatabase)
    {
        ln = new LnMain(null);
        // In sync mode, callbacks arrive on the processor thread instead of going through the
        // dispatcher, as SyncVersion_CallbacksOnProcessorThread shows.
        ln.SetSyncVersion();
        // Only a login with the database sets up the mapper and cache.
        // WithoutDatabase_DbCallsAnswerFalse covers the other case.
        if (useDatabase)
            ln.UseDatabase(new ModelMapper());
        ln.LoginContext.Address = "127.0.0.1";
        ln.LoginContext.Port = (uint)host.Port;
        ln.LoginContext.Username = "Admin";
        ln.LoginContext.Password = Const.DefaultPassword;
        ln.LocalClientDescription = "tests";
        ln.RemoteHostSupportedDescription = "LnServer";
        var done = new ManualResetEvent(false);
        ln.ConnectingCompleted += (s, r) => done.Set();
        ln.Connect(ELnDpClientType.ServerTool, new Dispatcher());
        // ConnectingCompleted is also raised when login fails, so IsAuthenticated is checked as
        // well.
        Assert.True(done.WaitOne(10000) && ln.IsAuthenticated);
        return ln;
    }

    static IList<LIFT> Lifts(LnMain l)
    {
        IList<LIFT> items = null;
        var done = new ManualResetEvent(false);
        new EntityRepository<LIFT>(l.Mapper).GetAll(x => { items = x; done.Set(); });
        Assert.True(done.WaitOne(10000));
        return items;
    }

    static bool Save(LnMain l)
    {
        bool ok = false;
        var done = new ManualResetEvent(false);
        l.DbSave(b => { ok = b; done.Set(); });
        Assert.True(done.WaitOne(10000));
        // By the time the callback runs, the save must no longer be in progress.
        Assert.False(l.IsSaving);
        return ok;
    }

    [Fact]
    public void CommonCmdRead_MapsRowsToLifts()
    {
        var read = new ReadLifts();
        var cmd = CommonCmd.CreateInstance();
        cmd.CustomCmd = read;
        Assert.Equal(0, cmd.Run(new[] { "-p", host.Port.ToString() }, new CommonOptions(), true));
        Assert.Equal(6, read.Lifts.Count);
        // Lift 5 is found through its related TEL_NUM row, which shows that tel_num_id was
        // resolved to an object.
        var lift = read.Lifts.Single(x => x.tel_num.tel_num == "5550005");
        // Both Ids are unsigned. The table text To4 maps to the GenLIFT_TYPE value of the same
        // name.
        Assert.Equal(new object[] { 5u, "E1", GenLIFT_TYPE.To4, 5u }, new object[] { lift.Id, lift.lift_id, lift.lift_type, lift.tel_num.Id });
    }

    [Fact]
    public void ChangedEntity_IsSavedToTheHost()
    {
        var l = Login(true);
        var lift = Lifts(l).Single(x => x.Id == 2);
        lift.lift_id = "B2";
        new EntityRepository<LIFT>(l.Mapper).Update(lift);
        Assert.True(l.DbIsDirty() && l.DbCanSave());
        Assert.True(Save(l));
        Assert.False(l.DbIsDirty());
        // Disconnecting and logging in again makes the read come from the host, not from the first
        // session's cache.
        l.Disconnect();
        Assert.Equal("B2", Lifts(Login(true)).Single(x => x.Id == 2).lift_id);
    }

    [Fact]
    public void RefusedSave_StaysInErrorUntilUndone()
    {
        var l = Login(true);
        var errors = new List<bool>();
        l.DbHasErrorsChanged += errors.Add;
        var lifts = Lifts(l).Where(x => x.Id <= 2).ToList();
        var repo = new EntityRepository<LIFT>(l.Mapper);
        foreach (var x in lifts)
        {
            x.Id = 0; // an Id of 0 is an empty key, which the host refuses
            x.lift_id = "X";
            repo.Update(x);
        }
        Assert.False(Save(l));
        // Both rows fail, yet DbHasErrorsChanged is raised only once, on entering the error state.
        Assert.Equal(new[] { true }, errors);
        Assert.False(l.DbAreAllChangesOk() || l.DbCanSave());

        var cache = DbCache.GetInstance();
        var calls = new List<bool>();
        bool all = false;
        // The row callback runs once per changed row, twice here, with isLast true only on the
        // last call. Each call passes its row on to UndoTables, and the first delegate signals
        // that everything is undone.
        cache.UndoAll(() => all = true, (row, isLast) => { calls.Add(isLast); cache.UndoTables(row, isLast); });
        Assert.Equal(new[] { false, true }, calls);
        Assert.True(all);
        // Undoing leaves the error state, so the event is raised a second time, with false.
        Assert.Equal(new[] { true, false }, errors);
        Assert.True(l.DbAreAllChangesOk() && !l.DbIsDirty());
        // The in-memory entities get their Ids and lift_ids back.
        Assert.Equal("1 A1 2 B1", string.Join(" ", lifts.Select(x => x.Id + " " + x.lift_id)));
        // The refused rows never reached the host's table file.
        Assert.DoesNotContain("\tX\t", File.ReadAllText(host.P("tables/LIFT.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Disconnect_StopsTheCache(bool byHost)
    {
        var l = Login(true);
        var mapper = l.Mapper;
        Lifts(l);
        var cache = DbCache.GetInstance();
        if (byHost)
        {
            var gone = new ManualResetEvent(false);
            l.DisconnectedByHost += () => gone.Set();
            host.Host.Stop();
            Assert.True(gone.WaitOne(10000));
        }
        else
            l.Disconnect();
        Assert.False(cache.IsConnected);
        // Disconnecting, by the user or by the host, drops the singleton, so GetInstance
        // afterwards returns a new cache.
        Assert.NotSame(cache, DbCache.GetInstance());
        List<LIFT> read = new List<LIFT>();
        mapper.ReadAll<LIFT>(x => read = x);
        // The old mapper's ReadAll now calls back with null, which replaces the non-null list the
        // test started with.
        Assert.Null(read);
    }

    [Fact]
    public void WithoutDatabase_DbCallsAnswerFalse()
    {
        var l = Login(false);
        bool called = false;
        l.DbSave(b => called = true);
        l.DbUndoAll(() => called = true);
        // Without UseDatabase, every Db query answers false and neither callback runs.
        Assert.False(l.DbCanSave() || l.DbIsDirty() || l.DbAreAllChangesOk() || l.DbCanUndoAll() || l.IsSaving || called);
    }
}

/*
 * xUnit tests of AppLib's versioned config database, connection repository, TCP device tree, XML
 * serializers, program config provider, lazy repository, change-following aggregation and
 * struct/stream helpers. xUnit builds a new AppLibTests for each test, so each test gets a fresh
 * temporary folder from the constructor, and Dispose deletes it afterwards. Put writes fixture
 * files under that folder, and MakeDb uses it to lay out a small database in which some files
 * exist and some are left out, so that both found and not-found paths are checked. Some tests
 * change static state: ConnectTcpProvider.Instance, LnApp.DefaultHostPort (restored in finally),
 * AppCfgC.Fail and the shared program config file (deleted before and after).
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using AppLib;
using AppLib.Cfg;
using AppLib.Connect;
using AppLib.Settings;
using pclibCS.External;
using Xunit;

namespace Tests
{
    public class AppLibTests : IDisposable
    {
        /// <summary>
        /// The GUID differs for each construction, so no two tests share a folder; the "N" format
        /// gives 32 hex digits with no hyphens.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "applib-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The single placeholder is the one element name, which later asserts check to tell which
        /// copy of a schema was returned; single quotes avoid escaping inside the C# string.
        /// </summary>
        const string Xsd = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='{0}' type='xs:string'/></xs:schema>";

        public AppLibTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Creates the parent folders first, so rel may name subfolders such as "db/1.10.0/fw.pkg";
        /// returns the full path for asserts.
        /// </summary>
        string Put(string rel, string text)
        {
            var f = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
            return f;
        }

        /// <summary>
        /// Closing s is the point here: streams returned by the database can be passed straight in
        /// and are released before the folder is deleted.
        /// </summary>
        static string Read(Stream s) { using (s) return new StreamReader(s).ReadToEnd(); }
        static MemoryStream Mem(string s) { return new MemoryStream(Encoding.UTF8.GetBytes(s)); }

        CfgDb MakeDb()
        {
            // Version 1.2.0 is only an empty folder, yet the test below expects it among the
            // supported versions.
            Directory.CreateDirectory(Path.Combine(dir, "db", "1.2.0"));
            Put("db/1.10.0/fw.pkg", "FW110");
            // Three languages are listed, but only en and de get a file under vm/ below, so xx
            // checks a listed language whose file is missing.
            Put("db/1.10.0/vm_meta.txt", "en.ini=vm_en.bin\nde.ini=vm_de.bin\nxx.ini=vm_xx.bin");
            Put("db/1.9.0/ln_messages.ini", "DB");
            Put("db/1.9.0/scheme.xsd", string.Format(Xsd, "fromDb"));
            Put("vm/vm_en.bin", "EN");
            Put("vm/vm_de.bin", "DE");
            return new CfgDb(dir);
        }

        // ---- CfgDb

        [Fact]
        public void CfgDb_FindsVersionsFirmwareAndVoiceMessages()
        {
            var db = MakeDb();
            // Building the CfgDb is expected to create the cache folder next to db and vm.
            Assert.True(Directory.Exists(Path.Combine(dir, "cache")));
            // Numeric order, not string order: as strings, "1.10.0" would sort before "1.2.0" and
            // "1.9.0".
            Assert.Equal(new[] { "1.2.0", "1.9.0", "1.10.0" }, db.GetSupportedVersions());
            Assert.Equal("1.10.0", db.GetLatestVersion());
            Assert.Equal("FW110", Read(db.GetFw("1.10.0")));
            Assert.Null(db.GetFw("1.9.0"));

            var vms = db.GetVmList("1.10.0");
            Assert.Equal(new[] { "en", "de", "xx" }, vms.Select(v => v.LangCode));
            // ToString gives the language's own name, and null for a code it does not know.
            Assert.Equal(new[] { "English", "Deutsch", null }, vms.Select(v => v.ToString()));
            Assert.Equal("DE", Read(db.GetVm("1.10.0", "de")));
            Assert.Null(db.GetVm("1.10.0", "fr"));   // language not listed
            Assert.Null(db.GetVm("1.10.0", "xx"));   // listed, but no such file in vm/
        }

        [Fact]
        public void CfgDb_LogDecodingComesFromDbThenCacheAndIsCachedOnce()
        {
            var db = MakeDb();
            // A version whose db folder holds the file gets that path; 1.10.0 has none and nothing
            // is cached yet, so it gets null.
            Assert.Equal(Path.Combine(dir, "db", "1.9.0", CfgDb.LN_MSGS), db.GetLogDecodingPath("1.9.0"));
            Assert.Null(db.GetLogDecodingPath("1.10.0"));

            // Only the first cached copy counts: the second call must not overwrite it, and a
            // version that already has a db copy must get no cache folder at all.
            db.SetLogDecoding("1.10.0", Mem("FIRST"));
            db.SetLogDecoding("1.10.0", Mem("SECOND"));
            db.SetLogDecoding("1.9.0", Mem("DB COPY WINS"));
            var cached = db.GetLogDecodingPath("1.10.0");
            Assert.Equal(Path.Combine(dir, "cache", "1.10.0", CfgDb.LN_MSGS), cached);
            Assert.Equal("FIRST", File.ReadAllText(cached));
            Assert.False(Directory.Exists(Path.Combine(dir, "cache", "1.9.0")));
        }

        [Fact]
        public void CfgDb_SchemaByVersionAndByCrc()
        {
            var db = MakeDb();
            uint crc = 7;
            // With no schema for the version, null is returned and the ref CRC keeps its old value
            // of 7.
            Assert.Null(db.GetSchema("1.10.0", ref crc));
            Assert.Equal(7u, crc);
            Assert.True(db.GetSchema("1.9.0", ref crc).Elements.Contains(new XmlQualifiedName("fromDb")));
            // Opening with FileShare.None throws IOException if any handle is still open, so this
            // shows GetSchema closed the schema file.
            new FileStream(Path.Combine(dir, "db", "1.9.0", CfgDb.SCHEMA), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();   // closed again
            // The ref overload writes back the CRC32 of the db schema file it loaded.
            Assert.Equal(Externals.CalcCRC32(Path.Combine(dir, "db", "1.9.0", CfgDb.SCHEMA)), crc);

            Assert.NotNull(db.GetSchema("1.9.0", crc));           // db copy, CRC matches
            // 4242 is not the db file's CRC and the cache is still empty, so there is no match.
            Assert.Null(db.GetSchema("1.9.0", 4242u));            // no match in db, nothing cached

            var s = Mem(string.Format(Xsd, "fromStream"));
            db.SetSchema(s, 4242u);
            // SetSchema reads the stream but must leave it at position 0.
            Assert.Equal(0, s.Position);                          // rewound for the caller
            Assert.True(db.GetSchema("1.9.0", 4242u).Elements.Contains(new XmlQualifiedName("fromStream")));

            var other = Put("other.xsd", string.Format(Xsd, "fromFile"));
            // A second SetSchema under an already cached CRC keeps the first entry, so 4242 still
            // reads "fromStream" below; 99 is new and is stored.
            db.SetSchema(other, 4242u);                           // existing entry is kept
            db.SetSchema(other, 99u);
            // Version 1.10.0 has no db schema, yet cached schemas are found by CRC alone.
            Assert.Contains("fromStream", Read(db.GetSchemaStream("1.10.0", 4242u)));
            Assert.Contains("fromFile", Read(db.GetSchemaStream("1.10.0", 99u)));
            Assert.Contains("fromDb", Read(db.GetSchemaStream("1.9.0", crc)));
            Assert.Null(db.GetSchemaStream("1.9.0", 5u));
        }

        [Theory]
        [InlineData("db")]
        [InlineData("vm")]
        public void CfgDb_MissingFolderThrows(string missing)
        {
            MakeDb();
            Directory.Delete(Path.Combine(dir, missing), true);
            // Runs once with db removed and once with vm removed; the constructor must throw in
            // either case.
            Assert.Throws<DirectoryNotFoundException>(() => new CfgDb(dir));
        }

        // ---- ConnectRepository

        [Fact]
        public void ConnectRepository_LoadsKeepsDefaultsAndWritesBackOnDispose()
        {
            var f = Path.Combine(dir, "connect.xml");
            // A repository that never loaded is expected to write no file when disposed.
            new ConnectRepository(f).Dispose();                   // never loaded: nothing written
            Assert.False(File.Exists(f));

            using (var repo = new ConnectRepository(f))
            {
                // The load fails on a missing file but the defaults stay, and Dispose writes them,
                // with the change below, back to the file.
                Assert.False(repo.LoadFromFile());                // missing file
                Assert.Equal(ConnectType.Tcp, repo._connect.Type); // the repository's default, not Connect's Usb
                repo._connect.ActivateMonitor = false;
            }
            var again = new ConnectRepository(f);
            Assert.True(again.LoadFromFile());
            Assert.Equal(ConnectType.Tcp, again._connect.Type);
            Assert.False(again._connect.ActivateMonitor);
        }

        // ---- ConnectTcp / TcpHiearchicalItem

        static TcpHiearchicalItem Dev(string name, string address = "127.0.0.1", string user = "u")
        {
            // Valid defaults for address and user, so each validity test overrides only the one
            // field it breaks.
            return new TcpHiearchicalItem(TcpHiearchicalItemType.Device) { Name = name, Address = address, Username = user };
        }

        static TcpHiearchicalItem Grp(string name, params TcpHiearchicalItem[] items)
        {
            // The parameterless constructor gives a group (see the port test below); "-" gives
            // non-empty address and user values.
            var g = new TcpHiearchicalItem { Name = name, Address = "-", Username = "-" };
            g.Items.AddRange(items);
            return g;
        }

        [Fact]
        public void ConnectTcp_XmlLoadSetParentsPathsAndAllItems()
        {
            var tcp = new ConnectTcp();
            tcp.Items.Add(Grp("Lab", Dev("Srv1"), Grp("Sub", Dev("Srv2"))));
            var box = Dev("Box");
            box.Items.Add(Dev("Hidden"));
            tcp.Items.Add(box);
            var f = Path.Combine(dir, "tcp.xml");
            Assert.True(Serializer.Serialize<ConnectTcp>(f, tcp));

            ConnectTcp loaded = null;
            Assert.True(Serializer.Deserialize(f, ref loaded));
            var srv2 = loaded.Items[0].Items[1].Items[0];
            // Parent links are not serialized, so right after loading, Path is only the item's own
            // name; SetParents relinks the whole tree, giving Lab\Sub\Srv2.
            Assert.Equal("Srv2", srv2.Path);                       // parents are not stored
            ConnectTcp.SetParents(loaded.Items, null);
            Assert.Equal(@"Lab\Sub\Srv2", srv2.Path);
            Assert.Equal(TcpHiearchicalItemType.Device, srv2.Type);
            Assert.Equal((uint)Const.DefaultServerHostPort, srv2.Port);

            ConnectTcpProvider.Instance = loaded;
            // Depth-first, parents before children. Hidden, a child of the device Box, is not
            // listed.
            Assert.Equal(new[] { "Lab", "Srv1", "Sub", "Srv2", "Box" }, ConnectTcpProvider.GetAllItems().Select(i => i.Name));
        }

        [Fact]
        public void ConnectTcp_RemoveInvalidDropsBadAndDuplicateItemsAtAnyDepth()
        {
            var tcp = new ConnectTcp();
            // Bad cases spread over two depths: a duplicate name, an empty name, a missing
            // address, then an empty user at the top level.
            tcp.Items.Add(Grp("Lab", Dev("A"), Dev("A"), Dev(""), Grp("Sub", Dev("NoAddr", address: null), Dev("Ok"))));
            tcp.Items.Add(Dev("NoUser", user: ""));
            tcp.Items.Add(Dev("Top"));
            ConnectTcp.SetParents(tcp.Items, null);
            ConnectTcpProvider.Instance = tcp;
            // The first "A" fails because a sibling has the same name; "Top" is unique.
            Assert.False(tcp.Items[0].Items[0].ValidateName());
            Assert.True(tcp.Items[2].ValidateName());

            tcp.RemoveInvalid();
            // Both "A" items are gone, not just the second one, and so are the items with empty or
            // missing fields.
            Assert.Equal(new[] { "Lab", "Sub", "Ok", "Top" }, ConnectTcpProvider.GetAllItems().Select(i => i.Name));
        }

        [Fact]
        public void ConnectTcp_UniqueNameAndDefaultPort()
        {
            var tcp = new ConnectTcp();
            var items = new[] { Dev("Group 1"), Dev("Group 2"), Dev("Group 4") };
            // Numbering starts at 1 and takes the first free number: 1, 2 and 4 are used, so 3.
            Assert.Equal("Group 3", tcp.GetUniqueName(items, "Group", 1));

            var old = LnApp.DefaultHostPort;
            // The device constructor reads this static when it runs; it is restored in finally
            // because other tests share it.
            LnApp.DefaultHostPort = 7100;
            try
            {
                Assert.Equal(7100u, new TcpHiearchicalItem(TcpHiearchicalItemType.Device).Port);
                Assert.Equal(0u, new TcpHiearchicalItem().Port);  // XML constructor: a group, no port
            }
            finally { LnApp.DefaultHostPort = old; }
        }

        // ---- Serializer / GenericSerializer

        public class Base { public string Name; }
        /// <summary>
        /// Holder declares Base but will hold a Derived, which XmlSerializer can write only when
        /// Derived is passed as an extra type.
        /// </summary>
        public class Derived : Base { public int X; }
        public class Holder { public Base Item; }

        [Fact]
        public void Serializer_FileRoundTripAndFallbacks()
        {
            var f = Path.Combine(dir, "c.xml");
            Assert.True(Serializer.Serialize(typeof(Connect), f, new Connect { Type = ConnectType.Tcp, ActivateMonitor = false }));
            object o = null;
            Assert.True(Serializer.Deserialize(typeof(Connect), f, ref o));
            Assert.Equal(ConnectType.Tcp, ((Connect)o).Type);

            Connect c = null;
            Assert.False(Serializer.Deserialize(Path.Combine(dir, "none.xml"), ref c));
            // On a missing file the call returns false but still sets c to a new instance with
            // Connect's constructor defaults.
            Assert.Equal(ConnectType.Usb, c.Type);                 // new instance from the constructor
            File.WriteAllText(f, "<broken");
            o = null;
            // Malformed XML also gives false, with o set to a new Connect rather than left null.
            Assert.False(Serializer.Deserialize(typeof(Connect), f, ref o));
            Assert.IsType<Connect>(o);
            // The folder "no" does not exist, and Serialize reports that as false.
            Assert.False(Serializer.Serialize<Connect>(Path.Combine(dir, "no", "dir.xml"), c));
        }

        [Fact]
        public void GenericSerializer_StringAndFileRoundTrips()
        {
            var h = new Holder { Item = new Derived { Name = "n", X = 5 } };
            var extra = new[] { typeof(Derived) };
            var back = GenericSerializer.Deserialize<Holder>(GenericSerializer.Serialize(h, extra), extra);
            Assert.Equal(5, ((Derived)back.Item).X);
            // Counts dynamic assemblies holding a generated writer for Holder. XmlSerializer built
            // with extra types generates a new assembly each time unless it is reused, so an
            // unchanged count shows GenericSerializer caches it.
            Func<int> generated = () => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.IsDynamic && a.GetTypes().Any(t => t.Name == "XmlSerializationWriterHolder"));
            int before = generated();
            GenericSerializer.Deserialize<Holder>(GenericSerializer.Serialize(h, extra), extra);
            Assert.Equal(before, generated());                       // the serializer with extra types is reused
            Assert.Throws<InvalidOperationException>(() => GenericSerializer.Serialize(h));   // derived type not declared
            // A null or empty string gives null instead of an exception.
            Assert.Null(GenericSerializer.Deserialize<Holder>((string)null));
            Assert.Null(GenericSerializer.Deserialize<Holder>("", extra));
            Assert.Equal("b", GenericSerializer.Deserialize<Base>(GenericSerializer.Serialize(new Base { Name = "b" })).Name);

            // The folder "sub" does not exist yet; SaveAs is expected to create it.
            var f = Path.Combine(dir, "sub", "h.xml");               // directory is created
            GenericSerializer.SaveAs(h, f, extra);
            GenericSerializer.SaveAs(h, f, extra);                   // an existing file is replaced
            Assert.Equal("n", GenericSerializer.Open<Holder>(f, extra).Item.Name);
            GenericSerializer.SaveAs(new Base { Name = "plain" }, f);
            Assert.Equal("plain", GenericSerializer.Open<Base>(f).Name);
            // A missing file gives null.
            Assert.Null(GenericSerializer.Open<Holder>(Path.Combine(dir, "none.xml")));
        }

        // ---- AppConfigProvider

        public class AppCfgA { public string Name = "default"; }
        /// <summary>
        /// The same root name lets AppCfgB read the file AppCfgA saved, which shows a later
        /// provider type reads the file instead of starting from its own default "other".
        /// </summary>
        [XmlRoot("AppCfgA")] public class AppCfgB { public string Name = "other"; }
        public class AppCfgC
        {
            public static bool Fail;
            /// <summary>
            /// The getter throws while Fail is set, so serializing fails; the setter ignores
            /// values, so any read yields "c".
            /// </summary>
            public string Name { get { if (Fail) throw new IOException("disk full"); return "c"; } set { } }
        }

        [Fact]
        public void AppConfigProvider_CreatesReadsAndSavesTheProgramConfig()
        {
            // The real program config folder, not the temporary one, so the file is deleted before
            // the test and again in finally.
            var file = Path.Combine(CommonSettings.ProgramConfigCompanyAndProductAndAppPath, "AppConfig.config");
            File.Delete(file);
            try
            {
                var a = AppConfigProvider<AppCfgA>.GetConfigData;
                Assert.Equal("default", a.Name);
                // The first access creates the file with default values.
                Assert.True(File.Exists(file));                          // needs MONO_IOMAP=all under Mono

                a.Name = "saved";
                Assert.True(AppConfigProvider<AppCfgA>.SaveConfigData());
                Assert.Equal("saved", AppConfigProvider<AppCfgB>.GetConfigData.Name);   // a later use reads the file
                File.Delete(file);
                // With the file deleted, saving is expected to report false.
                Assert.False(AppConfigProvider<AppCfgA>.SaveConfigData());

                File.WriteAllText(file, "<broken");
                // A malformed file leaves AppCfgC's defaults in place instead of throwing.
                Assert.Equal("c", AppConfigProvider<AppCfgC>.GetConfigData.Name);   // malformed file: defaults
                AppCfgC.Fail = true;
                // The getter's IOException during the write is expected to surface as false.
                Assert.False(AppConfigProvider<AppCfgC>.SaveConfigData());        // every write fails
            }
            finally
            {
                File.Delete(file);
            }
        }

        // ---- RepositoryBaseLazy

        class LazyRepo : RepositoryBaseLazy
        {
            /// <summary>
            /// Loads counts device loads; Fail makes loads report failure; Later holds Done back
            /// until Finish is called.
            /// </summary>
            public int Loads;
            public bool Fail, Later;
            public override bool Ready { get { return loaded; } }
            protected override void LoadFromDeviceImpl(EventHandler<RepositoryResultEventArgs> doneAction)
            {
                Loads++;
                if (!Later)
                    Finish();
            }
            public void Finish() { Done(new RepositoryResultEventArgs { Success = !Fail }); }
            public override void SaveToDevice(EventHandler<RepositoryResultEventArgs> doneAction) { }
            public override bool SaveToFile(string fileName) { return false; }
            public override bool LoadFromFile(string fileName) { return false; }
        }

        [Fact]
        public void RepositoryBaseLazy_LoadsOnceUntilReset()
        {
            var repo = new LazyRepo();
            int done = 0, changed = 0;
            bool processingInDone = false;
            repo.RepoChanged += (s, e) => changed++;
            repo.LoadFromDevice((s, e) => { done++; processingInDone = repo.IsProcessing(); });
            // Inside the done action the load still counts as processing; it ends only after the
            // action returns.
            Assert.True(processingInDone);
            Assert.False(repo.IsProcessing());
            Assert.Equal(0, changed);

            repo.LoadFromDevice((s, e) => done++);
            // Once loaded, a second call does not load again but still runs its done action, and
            // RepoChanged is expected once at that point.
            Assert.Equal(1, repo.Loads);
            Assert.Equal(2, done);
            Assert.Equal(1, changed);

            repo.Reset();
            repo.LoadFromDevice((s, e) => done++);
            Assert.Equal(2, repo.Loads);
            // A null done action is refused with this exact message.
            Assert.Equal("Done action cannot be null", Assert.Throws<Exception>(() => new LazyRepo().LoadFromDevice(null)).Message);
        }

        [Fact]
        public void RepositoryBaseLazy_FailedLoadIsRetriedAndDoneMayStartAnotherLoad()
        {
            var repo = new LazyRepo { Fail = true };
            bool? ok = null;
            repo.LoadFromDevice((s, e) => ok = e.Success);
            // A failed load is not remembered, so the second call loads again.
            repo.LoadFromDevice((s, e) => ok = e.Success);
            Assert.Equal(2, repo.Loads);
            Assert.False(ok);

            repo.Fail = false;
            repo.Later = true;
            // The first Finish completes load 3, whose done action resets and starts load 4; Later
            // defers that one, so processing is still true until the second Finish.
            repo.LoadFromDevice((s, e) => { repo.Reset(); repo.LoadFromDevice((s2, e2) => ok = e2.Success); });
            repo.Finish();
            Assert.True(repo.IsProcessing());
            repo.Finish();
            Assert.True(ok);
            Assert.False(repo.IsProcessing());
        }

        // ---- ObservableEnumerable + AutoAggregation

        [Fact]
        public void AutoAggregation_FollowsChangesOfTheDependencies()
        {
            var a = new ObservableCollection<int> { 1, 2 };
            var b = new ObservableCollection<int> { 10 };
            // Concat is lazy, so the enumerable sees items added later; AddDependency makes
            // changes in a or b reach coll.
            var coll = new ObservableEnumerable<int>(a.Concat(b));
            coll.AddDependency(a);
            coll.AddDependency(b);
            var actions = new System.Collections.Generic.List<NotifyCollectionChangedAction>();
            coll.CollectionChanged += (s, e) => actions.Add(e.Action);
            int total = -1;
            // The aggregate runs at once: 1 + 2 + 10 = 13; then 113 after adding 100 and 103 after
            // removing 10.
            new AutoAggregation<int>(coll, xs => xs.Sum(), v => total = v);
            Assert.Equal(13, total);

            a.Add(100);
            Assert.Equal(113, total);
            b.Remove(10);
            Assert.Equal(103, total);
            // Each dependency change is passed on as a Reset, not as the Add or Remove that
            // happened.
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, actions.ToArray());
        }

        // ---- Utils

        [Fact]
        public void Utils_StructRoundTripAndReadFully()
        {
            // Four ints make 16 bytes; Top sits at offset 4, in the byte order BitConverter uses.
            var r = new RECT { Left = 1, Top = -2, Right = 300, Bottom = 4000 };
            var bytes = r.StructToByteArray();
            Assert.Equal(16, bytes.Length);
            Assert.Equal(BitConverter.GetBytes(-2), bytes.Skip(4).Take(4));
            Assert.Equal(r, bytes.ByteArrayToStructure<RECT>());

            // ReadFully reads from the current position to the end, giving 3, 4, 5, and the stream
            // stays open.
            var ms = new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }) { Position = 2 };
            Assert.Equal(new byte[] { 3, 4, 5 }, ms.ReadFully());
            Assert.True(ms.CanRead);                                 // left open
        }
    }
}

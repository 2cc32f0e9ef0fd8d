/*
 * Builds LINQ to SQL contexts for a database, maps two tables to change-notifying entity classes,
 * and runs a BackgroundWorker that reads a text file and reports its stages through F# events. A
 * caller constructs ParseBackgroundWorker with input and output file names and a regular
 * expression pattern, subscribes to its events, and calls RunWorkerAsync, which raises Started and
 * then starts the worker thread. Handlers wired in the constructor receive the worker instance and
 * receive DoWork, completion and progress events. readFile filters the input lines and turns any
 * read failure into a ReadFileException, and repl strips pattern matches from a string. Record
 * holds three strings and has field-by-field equality and ordinal ordering. SqlConnection hands
 * out disposable context wrappers, using a configured connection string when one exists.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

namespace LibraryFSharp.ParceTxtFileRennorix
{
    /// <summary>
    /// Factory for typed LINQ to SQL contexts over the RENNORIX database. Despite the name it does
    /// not derive from an ADO.NET connection.
    /// </summary>
    public sealed class SqlConnection
    {

        /// <summary>
        /// Returns a wrapper over a new context on each call, so each caller owns and must dispose
        /// its own context.
        /// </summary>
        public static SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX GetDataContext()
        {
            string dataDirectory;
            // A missing DataDirectory entry comes back as null, which fails the type test, so both
            // null and non-string values fall through to the application's base directory.
            if (AppDomain.CurrentDomain.GetData("DataDirectory") is string)
            {
                dataDirectory = (string)AppDomain.CurrentDomain.GetData("DataDirectory");
            }
            else
            {
                // Trailing separators are trimmed so that a pattern such as
                // "|DataDirectory|\db.mdf" becomes "C:\App\db.mdf" and not "C:\App\\db.mdf" when
                // the base directory is "C:\App\".
                dataDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            }
            // A connection string named RENNORIX in the caller's config, with its provider, wins
            // over the LocalDB string below.
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["RENNORIX"];
            if (setting != null)
            {
                // The provider is looked up by the invariant name stored in config, and GetFactory
                // throws if that provider is not registered, so a bad ProviderName fails here and
                // not at query time.
                DbConnection connection = DbProviderFactories.GetFactory(setting.ProviderName).CreateConnection();
                // The placeholder is substituted before the string is assigned, because the
                // connection itself does not expand |DataDirectory| once it is given the string.
                connection.ConnectionString = setting.ConnectionString.Replace("|DataDirectory|", dataDirectory);
                return new SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX(new SqlConnection.ServiceTypes.RENNORIX(connection));
            }
            string connectionInfo = "Data Source=(LocalDB)\\v11.0;Initial Catalog=RENNORIX;Integrated Security=True;\r\n            Encrypt=False;TrustServerCertificate=False".Replace("|DataDirectory|", dataDirectory);
            return new SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX(new SqlConnection.ServiceTypes.RENNORIX(connectionInfo));
        }
        /// <summary>
        /// Uses the given connection string exactly as passed, with no |DataDirectory| substitution
        /// and no config lookup.
        /// </summary>
        public static SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX GetDataContext(string connectionInfo)
        {
            return new SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX(new SqlConnection.ServiceTypes.RENNORIX(connectionInfo));
        }

        public sealed class ServiceTypes
        {
            /// <summary>
            /// Typed LINQ to SQL context whose two properties give query and change-tracking access
            /// to the mapped tables.
            /// </summary>
            public class RENNORIX : System.Data.Linq.DataContext
            {
                /// <summary>
                /// Static, so every context built with the short constructors shares one mapping
                /// source, and the attribute mappings are read once and then reused.
                /// </summary>
                private static global::System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();

                public RENNORIX(string connection) :
                        base(connection, mappingSource)
                {
                }

                public RENNORIX(global::System.Data.IDbConnection connection) :
                        base(connection, mappingSource)
                {
                }

                public RENNORIX(string connection, global::System.Data.Linq.Mapping.MappingSource mappingSource) :
                        base(connection, mappingSource)
                {
                }

                public RENNORIX(global::System.Data.IDbConnection connection, global::System.Data.Linq.Mapping.MappingSource mappingSource) :
                        base(connection, mappingSource)
                {
                }

                /// <summary>
                /// GetTable returns the table bound to this context, so queries and pending inserts
                /// made through it go to this context's connection and change set.
                /// </summary>
                public global::System.Data.Linq.Table<Clients> Clients
                {
                    get
                    {
                        return base.GetTable<Clients>();
                    }
                }

                public global::System.Data.Linq.Table<Table> Table
                {
                    get
                    {
                        return base.GetTable<Table>();
                    }
                }
            }

            /// <summary>
            /// Maps the dbo.Clients table. With no Name on a column attribute, the property name is
            /// used as the column name.
            /// </summary>
            [global::System.Data.Linq.Mapping.TableAttribute(Name = "dbo.Clients")]
            public class Clients : global::System.ComponentModel.INotifyPropertyChanging, global::System.ComponentModel.INotifyPropertyChanged
            {

                /// <summary>
                /// One shared instance with an empty property name is passed on every
                /// PropertyChanging, so handlers learn that something is about to change but not
                /// which property.
                /// </summary>
                private static global::System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(String.Empty);

                private int _Id;

                private string _Fio;

                private string _Strax;

                private string _Polis;

                public event PropertyChangingEventHandler PropertyChanging;

                public event PropertyChangedEventHandler PropertyChanged;

                public Clients()
                {
                }

                /// <summary>
                /// Id is the primary key the context uses to identify rows, so two loaded objects
                /// with the same Id stand for the same row.
                /// </summary>
                [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Id", DbType = "Int NOT NULL", IsPrimaryKey = true)]
                public int Id
                {
                    get
                    {
                        return this._Id;
                    }
                    set
                    {
                        // Assigning the value the field already holds raises no events, so the
                        // change tracker does not record an update for it.
                        if ((this._Id != value))
                        {
                            // PropertyChanging is raised before the field is overwritten so a
                            // listening change tracker can capture the old value first.
                            this.SendPropertyChanging();
                            this._Id = value;
                            this.SendPropertyChanged("Id");
                        }
                    }
                }

                /// <summary>
                /// Fixed-width NChar columns come back padded with trailing spaces to the declared
                /// width, so a later unpadded assignment compares as different and counts as a
                /// change.
                /// </summary>
                [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Fio", DbType = "NChar(250)")]
                public string Fio
                {
                    get
                    {
                        return this._Fio;
                    }
                    set
                    {
                        if ((this._Fio != value))
                        {
                            this.SendPropertyChanging();
                            this._Fio = value;
                            this.SendPropertyChanged("Fio");
                        }
                    }
                }

                [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Strax", DbType = "NChar(100)")]
                public string Strax
                {
                    get
                    {
                        return this._Strax;
                    }
                    set
                    {
                        if ((this._Strax != value))
                        {
                            this.SendPropertyChanging();
                            this._Strax = value;
                            this.SendPropertyChanged("Strax");
                        }
                    }
                }

                [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Polis", DbType = "NChar(100)")]
                public string Polis
                {
                    get
                    {
                        return this._Polis;
                    }
                    set
                    {
                        if ((this._Polis != value))
                        {
                            this.SendPropertyChanging();
                            this._Polis = value;
                            this.SendPropertyChanged("Polis");
                        }
                    }
                }

                /// <summary>
                /// Takes no arguments and always sends the shared empty-name args.
                /// </summary>
                protected virtual void SendPropertyChanging()
                {
                    if ((this.PropertyChanging != null))
                    {
                        this.PropertyChanging(this, emptyChangingEventArgs);
                    }
                }

                /// <summary>
                /// Builds new args carrying the property name on each call, unlike the shared
                /// changing args.
                /// </summary>
                protected virtual void SendPropertyChanged(String propertyName)
                {
                    if ((this.PropertyChanged != null))
                    {
                        this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }

                }
            }

            /// <summary>
            /// Maps dbo.Table with the same shape as Clients, except that the column names are
            /// given in lower case and Fio is 100 characters wide instead of 250.
            /// </summary>
            [global::System.Data.Linq.Mapping.TableAttribute(Name = "dbo.Table")]
            public class Table : global::System.ComponentModel.INotifyPropertyChanging, global::System.ComponentModel.INotifyPropertyChanged
            {

                private static global::System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(String.Empty);

                private int _Id;

                private string _Fio;

                private string _Strax;

                private string _Polis;

                public event PropertyChangingEventHandler PropertyChanging;

                public event PropertyChangedEventHandler PropertyChanged;

                public Table()
                {
                }

                [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Id", DbType = "Int NOT NULL", IsPrimaryKey = true)]
                public int Id
                {
                    get
                    {
                        return this._Id;
                    }
                    set
                    {
                        if ((this._Id != value))
                        {
                            this.SendPropertyChanging();
                            this._Id = value;
                            this.SendPropertyChanged("Id");
                        }
                    }
                }

                /// <summary>
                /// Name maps this property to the column fio, which differs from the property name,
                /// so renaming either side needs this attribute updated.
                /// </summary>
                [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "fio", Storage = "_Fio", DbType = "NChar(100)")]
                public string Fio
                {
                    get
                    {
                        return this._Fio;
                    }
                    set
                    {
                        if ((this._Fio != value))
                        {
                            this.SendPropertyChanging();
                            this._Fio = value;
                            this.SendPropertyChanged("Fio");
                        }
                    }
                }

                [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "strax", Storage = "_Strax", DbType = "NChar(100)")]
                public string Strax
                {
                    get
                    {
                        return this._Strax;
                    }
                    set
                    {
                        if ((this._Strax != value))
                        {
                            this.SendPropertyChanging();
                            this._Strax = value;
                            this.SendPropertyChanged("Strax");
                        }
                    }
                }

                [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "polis", Storage = "_Polis", DbType = "NChar(100)")]
                public string Polis
                {
                    get
                    {
                        return this._Polis;
                    }
                    set
                    {
                        if ((this._Polis != value))
                        {
                            this.SendPropertyChanging();
                            this._Polis = value;
                            this.SendPropertyChanged("Polis");
                        }
                    }
                }

                protected virtual void SendPropertyChanging()
                {
                    if ((this.PropertyChanging != null))
                    {
                        this.PropertyChanging(this, emptyChangingEventArgs);
                    }
                }

                protected virtual void SendPropertyChanged(String propertyName)
                {
                    if ((this.PropertyChanged != null))
                    {
                        this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                }
            }
            public sealed class SimpleDataContextTypes
            {
                /// <summary>
                /// Owns one context and releases it on Dispose, which is implemented explicitly, so
                /// callers must use a using block or cast to IDisposable to dispose it.
                /// </summary>
                public sealed class RENNORIX : IDisposable
                {
                    private ServiceTypes.RENNORIX context;

                    public RENNORIX(ServiceTypes.RENNORIX context)
                    {
                        this.context = context;
                    }
                    void IDisposable.Dispose()
                    {
                        ((IDisposable)(context)).Dispose();
                    }

                    /// <summary>
                    /// Exposes the underlying context for operations the wrapper does not forward,
                    /// such as SubmitChanges or Log.
                    /// </summary>
                    public DataContext DataContext
                    {
                        get { return this.context; }
                    }

                    public Table<ServiceTypes.Clients> Clients
                    {
                        get { return context.Clients; }
                    }


                    public Table<ServiceTypes.Table> Table
                    {
                        get { return context.Table; }
                    }


                    /// <summary>
                    /// The connection is the one the context was built with: the provider
                    /// connection from config, or one the context created from the string.
                    /// </summary>
                    public DbConnection Connection
                    {
                        get { return context.Connection; }
                    }
                }
            }

        }
    }

    /// <summary>
    /// Carries an error text and has structural equality over that text alone.
    /// </summary>
    [Serializable()]
    [CompilationMapping(SourceConstructFlags.Exception)]
    public class ReadFileException : Exception, IStructuralEquatable
    {

        /// <summary>
        /// Set only by the one-argument constructor; it stays null after the parameterless
        /// constructor and after the serialization constructor.
        /// </summary>
        internal String errorText;

        /// <summary>
        /// The text is stored only in errorText and Data0 and is not passed to the base
        /// constructor, so Message keeps the default exception message.
        /// </summary>
        public ReadFileException(String data0)
        {
            this.errorText = data0;
        }
        public ReadFileException() { }
        protected ReadFileException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }


        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public String Data0
        {


            get
            {
                return this.errorText;
            }
        }
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                string text = this.Data0;
                int textHash;
                if (text != null)
                {
                    textHash = text.GetHashCode();
                }
                else
                {
                    textHash = 0;
                }
                // Only Data0 feeds the hash, so with hash at 0 the result is -1640531527 plus the
                // text hash. A null Data0 hashes to the constant alone. The comp argument is not
                // consulted.
                hash = -1640531527 + (textHash + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            return 0;
        }

        /// <summary>
        /// Uses the same single-field hash as the comparer overload, so exceptions that Equals
        /// treats as equal also hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
        /// <summary>
        /// The comparer is ignored, and only Data0 is compared, ordinally. Message, stack trace and
        /// inner exception play no part, so two instances thrown at different places with the same
        /// text are equal.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                Exception exception = obj as Exception;
                if (exception != null)
                {
                    if (exception is ReadFileException)
                    {
                        // string.Equals treats two null texts as equal, so two instances built
                        // with the parameterless constructor compare equal.
                        return string.Equals(this.Data0, ((ReadFileException)exception).Data0);
                    }
                    return false;
                }
                return false;
            }
            return obj == null;
        }
        public bool Equals(Exception obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    if (obj is ReadFileException)
                    {
                        return string.Equals(this.Data0, ((ReadFileException)obj).Data0);
                    }
                    return false;
                }
                return false;
            }
            return obj == null;
        }
        /// <summary>
        /// A non-exception or null argument gives false. Otherwise the Exception overload decides,
        /// and it returns false for any other exception type.
        /// </summary>
        public override bool Equals(object obj)
        {
            Exception exception = obj as Exception;
            return exception != null && this.Equals(exception);
        }
    }

    /// <summary>
    /// Three mutable strings with value equality and ordering over all three. Because the hash
    /// depends on every field, changing a field while the record is a key in a dictionary or hash
    /// set leaves it stored under its old hash, and later lookups can miss it.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Record : IEquatable<Record>, IStructuralEquatable, IComparable<Record>, IComparable, IStructuralComparable
    {

        /// <summary>
        /// These fields are public and are also reachable through the properties below. Both paths
        /// write the same storage, and no change notification is raised.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string fioDr;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string company;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string policyNumber;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string FIO_DR
        {
            get
            {
                return this.fioDr;
            }
            set
            {
                this.fioDr = value;
            }
        }
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string strComp
        {
            get
            {
                return this.company;
            }
            set
            {
                this.company = value;
            }
        }
        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public string numPolis
        {
            get
            {
                return this.policyNumber;
            }
            set
            {
                this.policyNumber = value;
            }
        }
        /// <summary>
        /// Arguments map in order to fioDr, company and policyNumber. Null is accepted for any of
        /// them.
        /// </summary>
        public Record(string fIO_DR, string strComp, string numPolis)
        {
            this.fioDr = fIO_DR;
            this.company = strComp;
            this.policyNumber = numPolis;
        }
        /// <summary>
        /// Orders by fioDr, then company, then policyNumber, and the first field that differs
        /// decides. For example, ("A","X","9") against ("A","Y","0") has equal fioDr and a negative
        /// company result, so it returns negative without looking at the policy numbers.
        /// </summary>
        public int CompareTo(Record obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    // CompareOrdinal compares UTF-16 code units without culture rules, so "Z"
                    // sorts before "a", and a null field sorts before any non-null one.
                    int byFio = string.CompareOrdinal(this.fioDr, obj.fioDr);
                    if (byFio < 0)
                    {
                        return byFio;
                    }
                    if (byFio > 0)
                    {
                        return byFio;
                    }
                    int byCompany = string.CompareOrdinal(this.company, obj.company);
                    if (byCompany < 0)
                    {
                        return byCompany;
                    }
                    if (byCompany > 0)
                    {
                        return byCompany;
                    }
                    return string.CompareOrdinal(this.policyNumber, obj.policyNumber);
                }
                // A null argument sorts before this record, so any record compares greater than
                // null.
                return 1;
            }
            if (obj != null)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// A non-Record argument throws InvalidCastException. A null argument casts to a null
        /// Record and gives 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((Record)obj);
        }

        /// <summary>
        /// The comparer is ignored, and the result matches CompareTo(Record) for the same inputs.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            Record other = (Record)obj;
            if (this != null)
            {
                if (other != null)
                {
                    int byFio = string.CompareOrdinal(this.fioDr, other.fioDr);
                    if (byFio < 0)
                    {
                        return byFio;
                    }
                    if (byFio > 0)
                    {
                        return byFio;
                    }
                    int byCompany = string.CompareOrdinal(this.company, other.company);
                    if (byCompany < 0)
                    {
                        return byCompany;
                    }
                    if (byCompany > 0)
                    {
                        return byCompany;
                    }
                    return string.CompareOrdinal(this.policyNumber, other.policyNumber);
                }
                return 1;
            }
            if (other != null)
            {
                return -1;
            }
            return 0;
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                string policy = this.policyNumber;
                int policyHash;
                if (policy != null)
                {
                    policyHash = policy.GetHashCode();
                }
                else
                {
                    policyHash = 0;
                }
                // With hash starting at 0 the shifts add nothing, so the first step is just the
                // constant plus policyHash. For a null policyNumber that makes hash = -1640531527.
                hash = -1640531527 + (policyHash + ((hash << 6) + (hash >> 2)));
                string comp2 = this.company;
                int companyHash;
                if (comp2 != null)
                {
                    companyHash = comp2.GetHashCode();
                }
                else
                {
                    companyHash = 0;
                }
                // Each step folds the previous hash in through the shifts, so field order changes
                // the result. The hash runs policyNumber, company, fioDr, the reverse of the
                // CompareTo order. Any order is fine as long as equal records still get equal
                // hashes.
                hash = -1640531527 + (companyHash + ((hash << 6) + (hash >> 2)));
                string fio = this.fioDr;
                int fioHash;
                if (fio != null)
                {
                    fioHash = fio.GetHashCode();
                }
                else
                {
                    fioHash = 0;
                }
                hash = -1640531527 + (fioHash + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            return 0;
        }

        /// <summary>
        /// Delegates to the comparer overload, whose result does not depend on the comparer, so
        /// both hash forms always agree.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// The comparer is ignored. A non-Record argument gives false, and otherwise the three
        /// fields are compared ordinally in CompareTo order.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                Record other = obj as Record;
                if (other != null)
                {
                    if (string.Equals(this.fioDr, other.fioDr))
                    {
                        if (string.Equals(this.company, other.company))
                        {
                            return string.Equals(this.policyNumber, other.policyNumber);
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return obj == null;
        }

        /// <summary>
        /// Each field is compared ordinally, with null equal only to null. This is consistent with
        /// CompareTo, which returns 0 exactly when all three fields are ordinally equal.
        /// </summary>
        public bool Equals(Record obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    if (string.Equals(this.fioDr, obj.fioDr))
                    {
                        if (string.Equals(this.company, obj.company))
                        {
                            return string.Equals(this.policyNumber, obj.policyNumber);
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return obj == null;
        }

        /// <summary>
        /// Null or a non-Record gives false before the typed overload runs.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            Record other = obj as Record;
            return other != null && this.Equals(other);
        }
    }

    /// <summary>
    /// Runs file parsing on a BackgroundWorker and republishes its outcome through F# events. The
    /// outcome handlers and the parse work come from binding objects that receive this instance.
    /// </summary>
    [Serializable()]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class ParseBackgroundWorker
    {
        /// <summary>
        /// Passed to Started as its payload and named in the ReadFileException message.
        /// </summary>
        internal string inpFileName;

        internal BackgroundWorker worker;

        internal FSharpEvent<Delegate, EventArgs> completed;

        internal FSharpEvent<Delegate, EventArgs> error;

        internal FSharpEvent<Delegate, EventArgs> cancelled;

        internal FSharpEvent<Delegate, EventArgs> progress;

        internal FSharpEvent<object> started;

        /// <summary>
        /// Regular expression pattern whose matches repl removes. It is not validated here, so a
        /// bad pattern fails only when repl first runs.
        /// </summary>
        internal string predicat;

        internal Record client;

        internal bool flagStart;

        internal bool flagStop;

        internal int jobCount;

        /// <summary>
        /// outFileName is not kept in a field. It reaches only the DoWork subscriber created below.
        /// </summary>
        public ParseBackgroundWorker(string inpFileName, string outFileName, string predicat)
        {
            this.inpFileName = inpFileName;
            this.worker = new BackgroundWorker();
            // Progress reporting and cancellation are enabled up front. Without them,
            // ReportProgress and CancelAsync on the worker would throw InvalidOperationException.
            this.worker.WorkerReportsProgress = true;
            this.worker.WorkerSupportsCancellation = true;
            this.completed = new FSharpEvent<Delegate, EventArgs>();
            this.error = new FSharpEvent<Delegate, EventArgs>();
            this.cancelled = new FSharpEvent<Delegate, EventArgs>();
            this.progress = new FSharpEvent<Delegate, EventArgs>();
            this.started = new FSharpEvent<object>();
            this.predicat = predicat;
            // The record starts empty, so a record with no company line still builds its line.
            this.client = new Record("", "", "");
            // Subscribes the parse work to the worker's DoWork event, handing it this instance and
            // outFileName, so the parsing runs on the worker's thread.
            CommonExtensions.AddToObservable<DoWorkEventArgs>(RuntimeHelpers.CreateEvent<DoWorkEventHandler, DoWorkEventArgs>(new BackgroundWorkerBindings.ParseWorkerBindings.AddDoWorkHandler(this.worker), new BackgroundWorkerBindings.ParseWorkerBindings.RemoveDoWorkHandler(this.worker), new BackgroundWorkerBindings.ParseWorkerBindings.DoWorkHandlerFactory()), new BackgroundWorkerBindings.ParseWorkerBindings.ParseFileWork(this, outFileName));
            // Subscribes the completion handler, which receives this instance and so can raise its
            // completed, error or cancelled events.
            CommonExtensions.AddToObservable<RunWorkerCompletedEventArgs>(RuntimeHelpers.CreateEvent<RunWorkerCompletedEventHandler, RunWorkerCompletedEventArgs>(new BackgroundWorkerBindings.ParseWorkerBindings.AddRunWorkerCompletedHandler(this.worker), new BackgroundWorkerBindings.ParseWorkerBindings.RemoveRunWorkerCompletedHandler(this.worker), new BackgroundWorkerBindings.ParseWorkerBindings.RunWorkerCompletedHandlerFactory()), new BackgroundWorkerBindings.ParseWorkerBindings.WorkerCompletedHandler(this));
            // All three subscriptions happen once, in the constructor, so they are in place before
            // any RunWorkerAsync call and are not added again on reuse.
            CommonExtensions.AddToObservable<ProgressChangedEventArgs>(RuntimeHelpers.CreateEvent<ProgressChangedEventHandler, ProgressChangedEventArgs>(new BackgroundWorkerBindings.ParseWorkerBindings.AddProgressChangedHandler(this.worker), new BackgroundWorkerBindings.ParseWorkerBindings.RemoveProgressChangedHandler(this.worker), new BackgroundWorkerBindings.ParseWorkerBindings.ProgressChangedHandlerFactory()), new BackgroundWorkerBindings.ParseWorkerBindings.ProgressForwarder(this));
        }

        /// <summary>
        /// Add and remove forward to the F# event's published side, so handlers attached here run
        /// when that F# event is triggered.
        /// </summary>
        public event Delegate WorkerCompleted
        {
            add
            {
                this.completed.Publish.AddHandler(value);
            }
            remove
            {
                this.completed.Publish.RemoveHandler(value);
            }
        }
        public event Delegate WorkerCancelled
        {
            add
            {
                this.cancelled.Publish.AddHandler(value);
            }
            remove
            {
                this.cancelled.Publish.RemoveHandler(value);
            }
        }
        public event Delegate WorkerError
        {
            add
            {
                this.error.Publish.AddHandler(value);
            }
            remove
            {
                this.error.Publish.RemoveHandler(value);
            }
        }
        public event Delegate ProgressChanged
        {
            add
            {
                this.progress.Publish.AddHandler(value);
            }
            remove
            {
                this.progress.Publish.RemoveHandler(value);
            }
        }

        /// <summary>
        /// Exposes the F# event directly rather than as a .NET event, so callers subscribe through
        /// its AddHandler or Add methods.
        /// </summary>
        public IEvent<FSharpHandler<object>, object> Started
        {
            get
            {
                return this.started.Publish;
            }
        }
        /// <summary>
        /// Started is raised synchronously on the calling thread before the worker starts. If the
        /// worker is already busy, Started still fires, and then BackgroundWorker throws
        /// InvalidOperationException.
        /// </summary>
        public void RunWorkerAsync()
        {
            this.started.Trigger(this.inpFileName);
            this.worker.RunWorkerAsync();
        }
        /// <summary>
        /// Only sets the worker's cancellation request. The work stops only if the DoWork handler
        /// checks for it.
        /// </summary>
        public void CancelAsync()
        {
            this.worker.CancelAsync();
        }
        /// <summary>
        /// Removes every match of the pattern. For example, the pattern "\d" turns "ab12c" into
        /// "abc". A null input string or a null pattern throws ArgumentNullException.
        /// </summary>
        internal string repl(string str)
        {
            return Regex.Replace(str, this.predicat, "");
        }
        /// <summary>
        /// Returns the lines that LinePredicate accepts, in file order, and converts every failure
        /// during reading or filtering into a ReadFileException.
        /// </summary>
        internal string[] readFile(string fileName)
        {
            string[] result;
            try
            {
                // File.ReadLines is lazy, so the file is opened and read only while ToArray
                // enumerates. That keeps every I/O error, and any exception thrown by the
                // predicate, inside this try block.
                result = SeqModule.ToArray<string>(SeqModule.Filter<string>(new BackgroundWorkerBindings.ParseWorkerBindings.LinePredicate(this), File.ReadLines(fileName)));
            }
            catch (Exception)
            {
                // Raise throws, so the assignment never completes. The original exception is
                // discarded and is not attached as an inner exception.
                result = Operators.Raise<string[]>(new ReadFileException("Ошибка чтения файла :" + this.inpFileName));
            }
            return result;
        }
    }
}

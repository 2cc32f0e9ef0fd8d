/*
 * Runs a text-file parse on a BackgroundWorker and turns the worker's events into F# events.
 * ParseFileWork is the DoWork body: it reads the input lines, LineParser folds them into one text
 * record per marked group, the records are written to the output file, and ClientInserter then
 * adds one Clients row per record. The parse and insert steps share jobCount, flagStart, flagStop
 * and client on the owning ParseBackgroundWorker, so parsing must finish before inserting starts.
 * Completion and progress come back through WorkerCompletedHandler and ProgressForwarder. The add,
 * remove, adapter and factory classes subscribe curried F# callbacks as .NET delegates.
 */
namespace BackgroundWorkerBindings
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    using LibraryFSharp.ParceTxtFileRennorix;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;

    internal static partial class ParseWorkerBindings
    {
        /// <summary>
        /// Subscribes a given handler to the worker's DoWork event. RemoveDoWorkHandler below
        /// supplies the matching remove half.
        /// </summary>
        [Serializable]
        internal class AddDoWorkHandler : FSharpFunc<DoWorkEventHandler, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public BackgroundWorker eventTarget;

            internal AddDoWorkHandler(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(DoWorkEventHandler eventDelegate)
            {
                this.eventTarget.DoWork += eventDelegate;

                // F# represents the unit value as null, so null is the only result this returns.
                return null;
            }
        }

        /// <summary>
        /// Removal only detaches a delegate equal to one already added, so the caller must pass the
        /// same DoWorkEventHandler instance it subscribed. A new delegate from DoWorkHandlerFactory
        /// wraps a new adapter and matches nothing.
        /// </summary>
        [Serializable]
        internal class RemoveDoWorkHandler : FSharpFunc<DoWorkEventHandler, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public BackgroundWorker eventTarget;

            internal RemoveDoWorkHandler(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(DoWorkEventHandler eventDelegate)
            {
                this.eventTarget.DoWork -= eventDelegate;

                return null;
            }
        }

        /// <summary>
        /// Holds a curried F# callback and exposes it with the two-argument shape that a
        /// DoWorkEventHandler needs.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class DoWorkHandlerAdapter
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>> callback;

            public DoWorkHandlerAdapter(FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DoWorkEventArgs e)
            {
                // InvokeFast applies the curried callback to sender and e in one call, instead of
                // first building the partial function for sender.
                FSharpFunc<object, DoWorkEventArgs>.InvokeFast<Unit>(this.callback, sender, e);
            }
        }

        /// <summary>
        /// Turns a curried F# callback into a DoWorkEventHandler by binding the Invoke method of a
        /// new adapter, so each call yields a distinct delegate.
        /// </summary>
        [Serializable]
        internal class DoWorkHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>>, DoWorkEventHandler>
        {
            internal DoWorkHandlerFactory()
            {
            }

            public override DoWorkEventHandler Invoke(FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>> callback)
            {
                return new DoWorkEventHandler(new ParseWorkerBindings.DoWorkHandlerAdapter(callback).Invoke);
            }
        }

        [Serializable]
        internal partial class LineParser : FSharpFunc<int, Unit>
        {
            /// <summary>
            /// Receives the record lines. Array.Resize may replace this array, so callers read the
            /// field back after Invoke instead of keeping their own reference.
            /// </summary>
            public string[] arrayRecord;
            public DoWorkEventArgs args;
            public string[] data;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ParseBackgroundWorker @this;

            internal LineParser(ParseBackgroundWorker @this, DoWorkEventArgs args, string[] data, string[] arrayRecord)
            {
                this.@this = @this;
                this.args = args;
                this.data = data;
                this.arrayRecord = arrayRecord;
            }

            /// <summary>
            /// Walks data from index i to the end, one line per pass. The grouping state lives in
            /// flagStart, flagStop and client on the owning worker, so a group can span any number
            /// of lines.
            /// </summary>
            public override Unit Invoke(int i)
            {
                Unit unit;

                while (true)
                {
                    // The loop runs over every element of data. Empty input ends here at once.
                    if (i >= this.data.Length)
                    {
                        unit = null;

                        break;
                    }

                    // Cancellation is checked before each line, so a cancel leaves the lines from
                    // i onward unread and sets args.Cancel for ParseFileWork to see.
                    if (this.@this.worker.CancellationPending)
                    {
                        this.args.Cancel = true;

                        unit = null;

                        break;
                    }

                    // This scales progress to 0..100 over Length lines. For example, 10 lines
                    // give 10 at i = 0 and 100 at i = 9.
                    int progressPercentage = (int)((i + 1) / (double)this.data.Length * 100.0);

                    this.@this.worker.ReportProgress(progressPercentage);

                    string str = this.data[i];

                    // The markers are tested in this order with else-if, so a line holding more
                    // than one marker counts only as the first. A start line opens a group and
                    // overwrites any name held from before.
                    if (str.Contains("an1:"))
                    {
                        this.@this.client.FIO_DR = str;
                        this.@this.flagStart = true;
                    }
                    else if (str.Contains("ctxtComp:"))
                    {
                        // The company value is stored whether or not a group is open, so a record
                        // takes the last company line seen, even one before its start line or one
                        // from an earlier record.
                        this.@this.client.strComp = str;
                    }
                    else if (str.Contains("txtPolisNumber:"))
                    {
                        this.@this.client.numPolis = str;

                        // A policy line seen before any start line is stored, but it does not
                        // close a group.
                        if (this.@this.flagStart)
                        {
                            this.@this.flagStop = true;
                        }
                    }

                    // Example: the lines "an1: A", "ctxtComp: B" and "txtPolisNumber: C" give one
                    // record, with repl of each value joined by " ;". Both flags are then cleared
                    // for the next group.
                    if (this.@this.flagStart && this.@this.flagStop)
                    {
                        string line = this.@this.repl(this.@this.client.FIO_DR) + " ;" + this.@this.repl(this.@this.client.strComp) + " ;" + this.@this.repl(this.@this.client.numPolis);

                        // There are data.Length / 10 slots at first (95 lines give 9), and jobCount is
                        // the next free one. A record past the last slot adds one slot.
                        if (this.@this.jobCount >= this.arrayRecord.Length)
                        {
                            // Array.Resize stores a new array in the field, which is why
                            // ParseFileWork reads parser.arrayRecord back afterwards.
                            Array.Resize<string>(ref this.arrayRecord, this.@this.jobCount + 1);
                        }

                        this.arrayRecord[this.@this.jobCount] = line;
                        this.@this.jobCount = this.@this.jobCount + 1;
                        this.@this.flagStart = false;
                        this.@this.flagStop = false;
                    }

                    i = i + 1;
                }

                return unit;
            }
        }

        [Serializable]
        internal partial class ClientInserter : FSharpFunc<int, Unit>
        {
            /// <summary>
            /// Holds the records built by LineParser. Only the first jobCount entries are read.
            /// </summary>
            public string[] arrayRecord;
            public DoWorkEventArgs args;
            public SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX db;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ParseBackgroundWorker @this;

            internal ClientInserter(ParseBackgroundWorker @this, DoWorkEventArgs args, string[] arrayRecord, SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX db)
            {
                this.@this = @this;
                this.args = args;
                this.arrayRecord = arrayRecord;
                this.db = db;
            }

            /// <summary>
            /// Inserts the row for record i, submits it, and then calls itself with i + 1. Rows
            /// therefore go in order from i up to jobCount - 1, with one SubmitChanges per row.
            /// </summary>
            public override Unit Invoke(int i)
            {
                // With jobCount 0, the first call returns here and nothing is inserted.
                if (i >= this.@this.jobCount)
                {
                    return null;
                }

                // This scales progress to 0..100 over jobCount rows. For example, jobCount 10
                // gives 10 at i = 0 and 100 at i = 9.
                int progressPercentage = (int)((i + 1) / (double)this.@this.jobCount * 100.0);

                this.@this.worker.ReportProgress(progressPercentage);

                // Id is the record's index and Fio holds the whole joined record line. Strax and
                // Polis are fixed literals, the same in every row.
                SqlConnection.ServiceTypes.Clients clients = new SqlConnection.ServiceTypes.Clients
                {
                    Id = i,
                    Fio = this.arrayRecord[i],
                    Strax = "www",
                    Polis = "334"
                };

                this.db.Clients.InsertOnSubmit(clients);

                Unit unit;

                try
                {
                    // A failed submit is caught below and rethrown as a new exception carrying
                    // only its message. A failure in a deeper call is caught this way again at
                    // each level on the way out.
                    this.db.DataContext.SubmitChanges();

                    // Cancellation is checked after the submit, so the row for i is already stored
                    // when the run stops.
                    if (this.@this.worker.CancellationPending)
                    {
                        this.args.Cancel = true;

                        unit = null;
                    }
                    else
                    {
                        unit = this.Invoke(i + 1);
                    }
                }
                catch (Exception exception)
                {
                    unit = Operators.FailWith<Unit>(exception.Message);
                }

                return unit;
            }
        }

        /// <summary>
        /// The DoWork body for one run. Its steps go in the order read, parse, write the file,
        /// insert the rows, set the result, and an exception at any step ends the run there.
        /// </summary>
        [Serializable]
        internal sealed class ParseFileWork : FSharpFunc<DoWorkEventArgs, Unit>
        {
            public string outFileName;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ParseBackgroundWorker @this;

            internal ParseFileWork(ParseBackgroundWorker @this, string outFileName)
            {
                this.@this = @this;
                this.outFileName = outFileName;
            }

            public override Unit Invoke(DoWorkEventArgs args)
            {
                string[] data;

                try
                {
                    // A read failure is rethrown with its message only. The worker then delivers
                    // that exception to RunWorkerCompleted as args.Error.
                    data = this.@this.readFile(this.@this.inpFileName);
                }
                catch (Exception exception)
                {
                    data = Operators.FailWith<string[]>(exception.Message);
                }

                // Integer division means fewer than ten input lines give an array with no slots;
                // the parser adds a slot for each record past them.
                string[] arrayRecord = ArrayModule.ZeroCreate<string>(data.Length / 10);

                // LineParser holds the state for the parse, and starting at index 0 covers every
                // line.
                ParseWorkerBindings.LineParser parser = new ParseWorkerBindings.LineParser(this.@this, args, data, arrayRecord);

                parser.Invoke(0);

                // A cancel during the parse ends the run here, before any file or row is written.
                if (args.Cancel)
                {
                    return null;
                }

                // The parser may have swapped in a larger array by resizing, so the local is
                // refreshed from its field before writing.
                arrayRecord = parser.arrayRecord;

                try
                {
                    // Every slot of the array is written. Unused slots past jobCount stay null and
                    // come out as empty lines; for example, 95 lines give 9 slots, so 3 records
                    // leave 6 empty lines.
                    File.WriteAllLines(this.outFileName, arrayRecord);
                }
                catch (Exception exception)
                {
                    // A write failure throws here, so no rows are inserted.
                    Operators.FailWith<Unit>(exception.Message);
                }

                // The data context is disposed when the insert ends, whether it finishes, stops on
                // a cancel or throws.
                using (SqlConnection.ServiceTypes.SimpleDataContextTypes.RENNORIX db = SqlConnection.GetDataContext())
                {
                    // ClientInserter starts at record 0 and reads jobCount, which the parse has
                    // just advanced.
                    FSharpFunc<int, Unit> inserter = new ParseWorkerBindings.ClientInserter(this.@this, args, arrayRecord, db);

                    inserter.Invoke(0);
                }

                // This line is reached only if nothing above threw or returned on a cancel, and the
                // completed event receives "O.K." as its sender.
                args.Result = "O.K.";

                return null;
            }
        }

        /// <summary>
        /// Subscribes a handler to RunWorkerCompleted. The remove class below needs that same
        /// delegate instance.
        /// </summary>
        [Serializable]
        internal class AddRunWorkerCompletedHandler : FSharpFunc<RunWorkerCompletedEventHandler, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public BackgroundWorker eventTarget;

            internal AddRunWorkerCompletedHandler(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(RunWorkerCompletedEventHandler eventDelegate)
            {
                this.eventTarget.RunWorkerCompleted += eventDelegate;

                return null;
            }
        }

        [Serializable]
        internal class RemoveRunWorkerCompletedHandler : FSharpFunc<RunWorkerCompletedEventHandler, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public BackgroundWorker eventTarget;

            internal RemoveRunWorkerCompletedHandler(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(RunWorkerCompletedEventHandler eventDelegate)
            {
                this.eventTarget.RunWorkerCompleted -= eventDelegate;

                return null;
            }
        }

        /// <summary>
        /// Plays the same role as DoWorkHandlerAdapter for RunWorkerCompleted: the curried callback
        /// gets sender and e in one InvokeFast call.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RunWorkerCompletedAdapter
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>> callback;

            public RunWorkerCompletedAdapter(FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, RunWorkerCompletedEventArgs e)
            {
                FSharpFunc<object, RunWorkerCompletedEventArgs>.InvokeFast<Unit>(this.callback, sender, e);
            }
        }

        /// <summary>
        /// Wraps a curried callback in a RunWorkerCompletedEventHandler bound to a new adapter, so
        /// each call yields a distinct delegate.
        /// </summary>
        [Serializable]
        internal class RunWorkerCompletedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>>, RunWorkerCompletedEventHandler>
        {
            internal RunWorkerCompletedHandlerFactory()
            {
            }

            public override RunWorkerCompletedEventHandler Invoke(FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>> callback)
            {
                return new RunWorkerCompletedEventHandler(new ParseWorkerBindings.RunWorkerCompletedAdapter(callback).Invoke);
            }
        }

        /// <summary>
        /// Maps the worker's completion to exactly one of the owner's cancelled, error or completed
        /// events.
        /// </summary>
        [Serializable]
        internal class WorkerCompletedHandler : FSharpFunc<RunWorkerCompletedEventArgs, Unit>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ParseBackgroundWorker @this;

            internal WorkerCompletedHandler(ParseBackgroundWorker @this)
            {
                this.@this = @this;
            }

            public override Unit Invoke(RunWorkerCompletedEventArgs args)
            {
                // Reading args.Result throws when the run was cancelled or failed, so both of
                // those cases are handled before Result is touched. On a cancel, args.Error is
                // passed as the sender.
                if (args.Cancelled)
                {
                    this.@this.cancelled.Trigger(args.Error, new EventArgs());

                    return null;
                }

                if (args.Error != null)
                {
                    this.@this.error.Trigger(args.Error, new EventArgs());

                    return null;
                }

                this.@this.completed.Trigger(args.Result, new EventArgs());

                return null;
            }
        }

        /// <summary>
        /// Subscribes a handler to ProgressChanged. RemoveProgressChangedHandler detaches it only
        /// when given the same delegate instance.
        /// </summary>
        [Serializable]
        internal class AddProgressChangedHandler : FSharpFunc<ProgressChangedEventHandler, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public BackgroundWorker eventTarget;

            internal AddProgressChangedHandler(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(ProgressChangedEventHandler eventDelegate)
            {
                this.eventTarget.ProgressChanged += eventDelegate;

                return null;
            }
        }

        [Serializable]
        internal class RemoveProgressChangedHandler : FSharpFunc<ProgressChangedEventHandler, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public BackgroundWorker eventTarget;

            internal RemoveProgressChangedHandler(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(ProgressChangedEventHandler eventDelegate)
            {
                this.eventTarget.ProgressChanged -= eventDelegate;

                return null;
            }
        }

        /// <summary>
        /// Gives a curried F# callback the two-argument shape of a ProgressChangedEventHandler,
        /// applying it through InvokeFast.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class ProgressChangedAdapter
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<ProgressChangedEventArgs, Unit>> callback;

            public ProgressChangedAdapter(FSharpFunc<object, FSharpFunc<ProgressChangedEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, ProgressChangedEventArgs e)
            {
                FSharpFunc<object, ProgressChangedEventArgs>.InvokeFast<Unit>(this.callback, sender, e);
            }
        }

        /// <summary>
        /// Wraps a curried callback in a ProgressChangedEventHandler bound to a new adapter.
        /// </summary>
        [Serializable]
        internal class ProgressChangedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<ProgressChangedEventArgs, Unit>>, ProgressChangedEventHandler>
        {
            internal ProgressChangedHandlerFactory()
            {
            }

            public override ProgressChangedEventHandler Invoke(FSharpFunc<object, FSharpFunc<ProgressChangedEventArgs, Unit>> callback)
            {
                return new ProgressChangedEventHandler(new ParseWorkerBindings.ProgressChangedAdapter(callback).Invoke);
            }
        }

        /// <summary>
        /// Relays each percentage to the owner's progress event, passing the boxed integer as the
        /// sender along with an empty EventArgs.
        /// </summary>
        [Serializable]
        internal class ProgressForwarder : FSharpFunc<ProgressChangedEventArgs, Unit>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ParseBackgroundWorker @this;

            internal ProgressForwarder(ParseBackgroundWorker @this)
            {
                this.@this = @this;
            }

            public override Unit Invoke(ProgressChangedEventArgs args)
            {
                this.@this.progress.Trigger(args.ProgressPercentage, new EventArgs());

                return null;
            }
        }

        /// <summary>
        /// Tests a line against the owner's predicat pattern with Regex.IsMatch, which accepts a
        /// match anywhere in the line unless the pattern is anchored.
        /// </summary>
        [Serializable]
        internal class LinePredicate : FSharpFunc<string, bool>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ParseBackgroundWorker @this;

            internal LinePredicate(ParseBackgroundWorker @this)
            {
                this.@this = @this;
            }

            public override bool Invoke(string str)
            {
                return Regex.IsMatch(str, this.@this.predicat);
            }
        }
    }
}

namespace LibraryFSharp.ParceTxtFileRennorix
{
    using Microsoft.FSharp.Core;
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// A delegate taking an object and an EventArgs, the same argument pair the Trigger calls above
    /// pass, with the payload first and a fresh EventArgs second.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.ObjectType), Serializable]
    public delegate void Delegate(object p0, EventArgs p1);
}

/*
 * Checks the value semantics of Record and the two exception types. Record equality and hashing
 * compare field by field and case-sensitively, and ordering compares the fields in turn. An
 * exception equals another only with the same message and the same type.
 */
using LibraryFSharp.ParceTxtFileRennorix;
using Xunit;
using Record = LibraryFSharp.ParceTxtFileRennorix.Record;

namespace LibraryFSharp.Tests
{
    public class RuleTests
    {
        [Fact]
        public void RecordEqualityHashAndOrder()
        {
            Record a = new Record("an1: Ivanov", "ctxtComp: A", "txtPolisNumber: 1");
            Record b = new Record("an1: Ivanov", "ctxtComp: A", "txtPolisNumber: 1");
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.False(a.Equals(new Record("an1: ivanov", "ctxtComp: A", "txtPolisNumber: 1")));
            Assert.False(a.Equals(new Record("an1: Ivanov", "ctxtComp: A", "txtPolisNumber: 2")));
            // Records whose fields are all null still compare equal and hash alike.
            Record n1 = new Record(null, null, null);
            Record n2 = new Record(null, null, null);
            Assert.True(n1.Equals(n2));
            Assert.Equal(n1.GetHashCode(), n2.GetHashCode());

            // FIO_DR first, then strComp, then numPolis.
            Assert.True(new Record("a", "z", "z").CompareTo(new Record("b", "a", "a")) < 0);
            // The first fields tie, so the second decides: "b" against "a" wins even though the
            // third field would sort lower.
            Assert.True(new Record("a", "b", "a").CompareTo(new Record("a", "a", "z")) > 0);
            Assert.True(new Record("a", "a", "a").CompareTo(new Record("a", "a", "b")) < 0);
            Assert.Equal(0, a.CompareTo(b));
            // Both CompareTo overloads place any record after null.
            Assert.Equal(1, a.CompareTo((Record)null));
            Assert.Equal(1, a.CompareTo((object)null));
        }

        [Fact]
        public void ExceptionsCompareByDataAndType()
        {
            Assert.True(new ReadFileException("x").Equals(new ReadFileException("x")));
            Assert.False(new ReadFileException("x").Equals(new ReadFileException("y")));
            Assert.True(new MyException("x").Equals(new MyException("x")));
            Assert.False(new MyException("x").Equals(new MyException("y")));
            // The same message under a different exception type is unequal, checked in both
            // directions.
            Assert.False(new ReadFileException("x").Equals(new MyException("x")));
            Assert.False(new MyException("x").Equals(new ReadFileException("x")));
        }
    }
}

/*
 * An exception that carries one string payload and compares by value. Two instances are equal when
 * both are of this type and their payloads match, and the hash comes from the payload alone, so
 * equal instances hash alike. The object-based Equals passes Exception arguments on to the typed
 * overload.
 */
using System;
namespace LibraryFSharp.ParceTxtFileRennorix
{
  [Serializable()]
  public class MyException : Exception, System.Collections.IStructuralEquatable
  {
    internal string data0;
    public MyException(string data0) { this.data0 = data0; }
    public MyException()
    {
    }
    protected MyException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context): base(info, context)
    {
    }
    public string Data0
    {
      get { return this.data0; }
    }
    public int GetHashCode(System.Collections.IEqualityComparer comp)
    {
      if (!Object.ReferenceEquals(null, this))
      {
        int num = 0;
        string data = this.Data0;
        int hash = (data != null) ? data.GetHashCode() : 0;
        // Since num starts at 0, both shifts add nothing, so the result is -1640531527 plus the
        // payload hash; a null payload gives -1640531527.
        num = -1640531527 + (hash + ((num << 6) + (num >> 2)));
        return num;
      }
      return 0;
    }
    public override int GetHashCode()
    {
      return this.GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
    }
    public bool Equals(object obj, System.Collections.IEqualityComparer comp)
    {
      if (!Object.ReferenceEquals(null, this))
      {
        Exception that = obj as Exception;
        if (!Object.ReferenceEquals(null, that))
        {
          // An exception of any other type is never equal, even if it carries the same text.
          if (!(that is MyException)) { return false; }
          // String.Equals compares ordinally and counts two null payloads as equal.
          return System.String.Equals(this.Data0, ((MyException)that).Data0);
        }
        return false;
      }
      else
      {
        return Object.ReferenceEquals(null, obj);
      }
    }
    public bool Equals(Exception obj)
    {
      if (!Object.ReferenceEquals(null, this))
      {
        if (!Object.ReferenceEquals(null, obj))
        {
          if (!(obj is MyException)) { return false; }
          return System.String.Equals(this.Data0, ((MyException)obj).Data0);
        }
        return false;
      }
      else
      {
        return Object.ReferenceEquals(null, obj);
      }
    }
    public override bool Equals(object obj)
    {
      // Any object that is not an Exception, null included, is unequal before the typed overload
      // runs.
      return obj is Exception && this.Equals((Exception)obj);
    }
  }
}

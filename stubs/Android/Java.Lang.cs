// Stand-in of Java.Lang from Mono.Android: the base object of every Java-side type, and ICharSequence.
namespace Java.Lang
{
	public class Object : System.IDisposable
	{
		readonly object value;

		public Object ()
		{
		}

		Object (object value)
		{
			this.value = value;
		}

		public static implicit operator Object (int value) => new Object (value);
		public static implicit operator Object (long value) => new Object (value);
		public static implicit operator Object (bool value) => new Object (value);
		public static implicit operator Object (double value) => new Object (value);
		public static implicit operator Object (string value) => value == null ? null : new Object (value);

		public override string ToString () => value != null ? value.ToString () : base.ToString ();

		/// <summary>
		/// Frees nothing here. In Mono.Android, Dispose releases the Java peer's reference.
		/// </summary>
		public virtual void Dispose ()
		{
		}
	}

	public interface ICharSequence
	{
	}
}

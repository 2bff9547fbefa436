/*
 * Defines the exception family raised by method edits. Because the base is abstract, only the
 * concrete kinds are thrown, and a catch of ModificationException takes all five.
 * UnsupportedEditException derives from AbortedEditException, so a handler for aborted edits also
 * receives unsupported ones. BadEditException, NotImplementedEditException and
 * NonFatalNotImplementedEditException sit directly under the base and are caught separately.
 */
using System;

namespace AlreTro.Modification
{
	public abstract class ModificationException : Exception
	{
		protected ModificationException(string message) : base(message)
		{
		}

		protected ModificationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class AbortedEditException : ModificationException
	{
		public AbortedEditException(string message) : base(message)
		{
		}

		public AbortedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class BadEditException : ModificationException
	{
		public BadEditException(string message) : base(message)
		{
		}

		public BadEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class UnsupportedEditException : AbortedEditException
	{
		public UnsupportedEditException(string message) : base(message)
		{
		}

		public UnsupportedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class NotImplementedEditException : ModificationException
	{
		public NotImplementedEditException(string message) : base(message)
		{
		}

		public NotImplementedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Although the names are similar, this type is unrelated to NotImplementedEditException, so a
	/// handler for one does not catch the other.
	/// </summary>
	public class NonFatalNotImplementedEditException : ModificationException
	{
		public NonFatalNotImplementedEditException(string message) : base(message)
		{
		}

		public NonFatalNotImplementedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

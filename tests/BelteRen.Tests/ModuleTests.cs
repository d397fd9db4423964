/*
 * Checks the module-loading helpers in namespace b. It covers the text layout of
 * ModuleLoadExceptionHandlerException.ToString, the survival of its message and both exceptions
 * through a GetObjectData round trip, and the reverse order in which ModuleUninitializer runs its
 * unload handlers. The round trip and the unload call reach non-public members through reflection.
 */
using b;
using Xunit;

namespace BelteRen.Tests
{
	public class ModuleTests
	{
		[Fact]
		public void ToStringLaysOutBothExceptionsOrEmptySections()
		{
			System.Exception primary = new System.InvalidOperationException("primary");
			System.Exception nested = new System.ArgumentException("nested");
			// The second argument becomes InnerException and the third becomes NestedException, as
			// the serialization test below confirms.
			ModuleLoadExceptionHandlerException exception = new ModuleLoadExceptionHandlerException("load failed", primary, nested);
			Assert.Equal("\nb.ModuleLoadExceptionHandlerException: load failed\n--- Start of primary exception ---\n" + primary + "\n--- End of primary exception ---\n\n--- Start of nested exception ---\n" + nested + "\n--- End of nested exception ---\n", exception.ToString());
			// With both exceptions null the layout is unchanged, and each section holds only an
			// empty line between its start and end markers.
			Assert.Equal("\nb.ModuleLoadExceptionHandlerException: none\n--- Start of primary exception ---\n\n--- End of primary exception ---\n\n--- Start of nested exception ---\n\n--- End of nested exception ---\n", new ModuleLoadExceptionHandlerException("none", null, null).ToString());
		}

		[Fact]
		public void NestedExceptionSurvivesSerialization()
		{
			ModuleLoadExceptionHandlerException exception = new ModuleLoadExceptionHandlerException("load failed", new System.InvalidOperationException("primary"), new System.ArgumentException("nested"));
			System.Runtime.Serialization.SerializationInfo info = new System.Runtime.Serialization.SerializationInfo(typeof(ModuleLoadExceptionHandlerException), new System.Runtime.Serialization.FormatterConverter());
			System.Runtime.Serialization.StreamingContext context = default(System.Runtime.Serialization.StreamingContext);
			exception.GetObjectData(info, context);
			// Rebuilds the object through its non-public constructor that takes the filled
			// SerializationInfo and context, the path a formatter would take.
			ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)System.Activator.CreateInstance(typeof(ModuleLoadExceptionHandlerException), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { info, context }, null);
			Assert.Equal("load failed", copy.Message);
			Assert.Equal("primary", copy.InnerException.Message);
			Assert.IsType<System.ArgumentException>(copy.NestedException);
			Assert.Equal("nested", copy.NestedException.Message);
		}

		[Fact]
		public void UnloadRunsTheHandlersLastAddedFirst()
		{
			System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>();
			ModuleUninitializer._ModuleUninitializer.AddHandler((sender, e) => order.Add(1));
			ModuleUninitializer._ModuleUninitializer.AddHandler((sender, e) => order.Add(2));
			// Invokes the private unload handler directly with a null sender, so no real domain
			// unload is needed. Handler 2, added last, must run before handler 1.
			typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ModuleUninitializer._ModuleUninitializer, new object[] { null, System.EventArgs.Empty });
			Assert.Equal(new int[] { 2, 1 }, order);
		}
	}
}

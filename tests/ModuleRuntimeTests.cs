/*
 * Exercises the module lifecycle against its static state: the state at load, rollback of a failed
 * load, one-time unload, reverse-order exit functions with list growth, lock depth, and native
 * startup state. Tests in one class run one after another and share Module1's statics, so each
 * test that unloads ends with Restart. Calls records the order in which the exit functions ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CrtImplementationDetails;
using Xunit;

// These tests change the module's state; each leaves it loaded as the assembly's start left it.
public unsafe class ModuleRuntimeTests
{
    private static readonly List<string> Calls = new List<string>();

    // Read before the first test here restarts the module: what loading the assembly left.
    private static readonly object[] StateAtLoad;

    static ModuleRuntimeTests()
    {
        StateAtLoad = new object[]
        {
            Module1.ActiveModuleCount, Module1.ExitRegistered, Module1.IsModuleInitialized(), Module1.ExitListSize,
            Module1.__exit_list_size_app_domain, Module1.AtlStringManager != null, Module1.IsNativeStartupActive(), Module1.LockDepth,
        };
    }

    private static void First() => Calls.Add("first");

    private static void Middle() => Calls.Add("middle");

    private static void Last() => Calls.Add("last");

    private static void Unload() => Module1.OnModuleUnloading(null, EventArgs.Empty);

    private static void Restart()
    {
        Module1.ResetExitHandled();
        Module1.StartModule();
    }

    [Fact]
    public void LoadingTheAssemblyStartsTheModule()
    {
        // Expected at load: one active module, exit registered, initialized, both exit lists at
        // capacity 32, the ATL manager allocated, native startup inactive, and lock depth 2.
        Assert.Equal(new object[] { 1, 1, true, 32uL, 32uL, true, false, 2 }, StateAtLoad);
    }

    [Fact]
    public void AFailedLoadIsUndoneAndNamesTheStepThatFailed()
    {
        // Unloads first so that the restart below starts from an unloaded module.
        Unload();
        ModuleUninitializer uninitializer = ModuleUninitializer._ModuleUninitializer;
        // With no uninitializer, registering the unload events throws NullReferenceException,
        // which the load wraps with the step's name.
        ModuleUninitializer._ModuleUninitializer = null;
        try
        {
            ModuleLoadException e = Assert.Throws<ModuleLoadException>(() => Restart());
            Assert.Equal("The C++ module failed to load during registration for the unload events.\n", e.Message);
            Assert.IsType<NullReferenceException>(e.InnerException);
            // The failed load undoes itself: no active module, the ATL manager freed, native
            // startup active.
            Assert.Equal(0, Module1.ActiveModuleCount);
            Assert.True(Module1.AtlStringManager == null);
            Assert.True(Module1.IsNativeStartupActive());
        }
        finally
        {
            // Restored before Restart so the reload succeeds.
            ModuleUninitializer._ModuleUninitializer = uninitializer;
            Restart();
        }
    }

    [Fact]
    public void UnloadingRunsOnceAndTheLastModuleRunsTheExitCallbacks()
    {
        try
        {
            // With ExitRegistered cleared, the unload does nothing and the count stays 1.
            Module1.ResetExitRegistered();
            Unload();
            Assert.Equal(1, Module1.ActiveModuleCount);
            Module1.ExitRegistered = 1;
            Unload();
            // The second unload finds nothing left to do, and the count stays at 0.
            Unload();
            Assert.Equal(0, Module1.ActiveModuleCount);
            // The last module's exit ran both lists: capacity 0, ATL manager freed, lock handle
            // gone.
            Assert.Equal(0uL, Module1.ExitListSize);
            Assert.True(Module1.AtlStringManager == null);
            Assert.False(Module1.HasValueLockHandle());
        }
        finally
        {
            Restart();
        }
    }

    [Fact]
    public void ExitFunctionsRunInReverseOrder()
    {
        Calls.Clear();
        Assert.Equal(0, Module1._atexit_m(&First));
        // 42 registrations in all push the list past 32 entries, so _atexit_m doubles its capacity
        // to 64.
        for (int i = 0; i < 40; i++)
        {
            Assert.Equal(0, Module1._atexit_m(&Middle));
        }
        Assert.Equal(0, Module1._atexit_m(&Last));
        Assert.Equal(64uL, Module1.ExitListSize);
        // Unloading runs the list, and restarting restores the module for later tests.
        Unload();
        Restart();
        Assert.Equal(new[] { "last" }.Concat(Enumerable.Repeat("middle", 40)).Concat(new[] { "first" }), Calls);
    }

    [Fact]
    public void TheValueLockLivesWhileItsDepthDoes()
    {
        int depth = Module1.LockDepth;
        Assert.Equal(2, depth);
        // At positive depth the lock can be entered, and Monitor confirms it locks the stored
        // object.
        Assert.True(Module1.TryEnterValueLock());
        Assert.True(Monitor.IsEntered(Module1.GetValueLockObject()));
        Assert.True(Module1.TryExitValueLock());
        for (int i = 0; i < depth; i++)
        {
            // Dropping depth to zero makes entering fail, so _atexit_m returns -1.
            Module1.ReleaseLockDepth();
        }
        Assert.False(Module1.TryEnterValueLock());
        Assert.Equal(-1, Module1._atexit_m(&First));
        for (int i = 0; i < depth; i++)
        {
            // Depth is rebuilt to its value at load for the other tests.
            Assert.True(Module1.TryEnterLockDepth());
        }
        Assert.Equal(depth, Module1.LockDepth);
    }

    [Fact]
    public void NativeStartupStateFollowsLoadAndExit()
    {
        Assert.False(Module1.IsNativeStartupActive());
        Assert.True(Module1.__scrt_is_safe_for_managed_code());
        Module1.__scrt_native_dllmain_reason = 1u;
        Assert.False(Module1.__scrt_is_safe_for_managed_code());
        Module1.__scrt_native_dllmain_reason = uint.MaxValue;
        try
        {
            // The exit handler puts native startup back to uninitialized, which
            // IsNativeStartupActive then reports.
            Module1.ExitCallbackHandler(null);
            Assert.True(Module1.IsNativeStartupActive());
            Assert.Equal(__scrt_native_startup_state.uninitialized, Module1.__scrt_current_native_startup_state);
        }
        finally
        {
            Unload();
            Restart();
        }
    }
}

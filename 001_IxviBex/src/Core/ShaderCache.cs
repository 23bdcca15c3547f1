/*
 * Compiles shader programs from file assets by name on first request and caches each result,
 * whether it succeeded or not, under its name. Names and their asset domains are tracked
 * separately from the compiled programs. This lets the client's reload event recompile every known
 * name, including names that were only preloaded. Dispose unsubscribes from the reload event and
 * disposes every cached program.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core;

/// <summary>
/// Shader accessor. <see cref="Get"/> compiles the program the first time a name is requested. <see cref="Preload"/> only records a name
/// and its asset domain.
/// </summary>
public sealed class ShaderCache : IDisposable
{
    private const string DefaultDomain = "ixvibex";
    private readonly ICoreClientAPI _capi;
    private readonly HashSet<string> _names = new HashSet<string>();
    private readonly Dictionary<string, ShaderProgram?> _programs = new Dictionary<string, ShaderProgram?>();
    //Asset domain each name compiles its sources from; used by Get's lazy path and by reload.
    private readonly Dictionary<string, string> _domains = new Dictionary<string, string>();

    public ShaderCache(ICoreClientAPI capi)
    {
        _capi = capi;
        _capi.Event.ReloadShader += OnReloadShaders;
    }

    /// <summary>
    /// Records a shader by name without compiling it; the source compiles inside the first <see cref="Get"/> call.
    /// </summary>
    public void Preload(string name, string? domain = null)
    {
        _names.Add(name);
        // Preload overwrites a domain that was already recorded, whereas Get keeps the first one.
        _domains[name] = domain ?? DefaultDomain;
    }

    /// <summary>
    /// Returns the cached program, compiling it first if needed. Compile failures are logged and cached as null until the next shader reload.
    /// </summary>
    public IShaderProgram? Get(string name, string? domain = null)
    {
        // A cached null also returns here, so a failed shader is not retried on every call.
        if (_programs.TryGetValue(name, out ShaderProgram? cached)) return cached;
        _names.Add(name);
        // TryAdd keeps any existing domain, for example one set by Preload, so the domain argument
        // only applies to a name seen for the first time. Once a name is cached, later calls with
        // another domain still return the first program.
        _domains.TryAdd(name, domain ?? DefaultDomain);
        ShaderProgram? program = Compile(name);
        _programs[name] = program;
        return program;
    }

    /// <summary>True once the shader has been compiled successfully. Cheap; never compiles.</summary>
    public bool IsReady(string name) => _programs.TryGetValue(name, out ShaderProgram? p) && p is not null;

    private ShaderProgram? Compile(string name)
    {
        try
        {
            ShaderProgram program = (ShaderProgram)_capi.Shader.NewShaderProgram();
            program.AssetDomain = _domains[name];
            _capi.Shader.RegisterFileShaderProgram(name, program);
            if (!program.Compile())
            {
                _capi.Logger.Error("[IxviBex] shader '" + name + "' failed to compile.");
                return null;
            }
            return program;
        }
        catch (Exception ex)
        {
            _capi.Logger.Error("[IxviBex] shader '" + name + "' load error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Recompiles every recorded shader when the client raises its reload event. The old program is disposed first; a failed recompile
    /// leaves the name without a program and makes the handler report failure.
    /// </summary>
    private bool OnReloadShaders()
    {
        bool allOk = true;
        foreach (string name in new List<string>(_names))
        {
            if (_programs.TryGetValue(name, out ShaderProgram? old))
            {
                old?.Dispose();
            }
            ShaderProgram? recompiled = Compile(name);
            _programs[name] = recompiled;
            // One failure does not stop the loop: every name is still recompiled, and the handler
            // returns false if any of them failed.
            if (recompiled is null) allOk = false;
        }

        return allOk;
    }

    public void Dispose()
    {
        _capi.Event.ReloadShader -= OnReloadShaders;
        // Null entries left by failed compiles are skipped.
        foreach (ShaderProgram? p in _programs.Values) p?.Dispose();
        _programs.Clear();
        _domains.Clear();
        _names.Clear();
    }
}

using Vintagestory.API.Client;

namespace IxviBex.Core;

// Supplies uniform values to shader programs.
public interface IUniformSource
{
	// Program tags this source writes to.
	EnumShaderProgram[] Targets { get; }

	// Program names uniforms are written for; none by default.
	string[] ProgramNames => Array.Empty<string>();

	// Writes the static uniforms to a bound program.
	void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame);

	// Writes the per-frame uniforms to a bound program.
	void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope);

	// Per-frame preparation; does nothing by default.
	void PrepareFrame(float dt, Provider frame, float envelope) { }

	// Preparation after the shadow passes; does nothing by default.
	void PrepareAfterShadows(Provider frame) { }
}

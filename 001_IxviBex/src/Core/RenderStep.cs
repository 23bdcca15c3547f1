using System;
using Vintagestory.API.Client;

namespace IxviBex.Core;

// A registered render hook: a stage, its order within that stage, and the callback that renders
// with the batch's RenderScope.
public readonly record struct RenderStep(EnumRenderStage Stage, double Order, Action<float, RenderScope> Render);

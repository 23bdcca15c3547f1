using System;

namespace IxviBex.Core;

// A registered post-process pass: its slot, order and callback.
public readonly record struct PostStep(PostSlot Slot, int Order, Action<RenderScope> Execute);

/*
 * Declares a small title-and-detail pair for status display.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core;

internal readonly record struct StatusEntry(string Title, string Detail);

#version 330 core
// IxviBex: vendored engine chunkopaque.vsh
// Placeholder for the game's "chunkopaque.vsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.vsh
layout(location = 0) in vec3 vertexPositionIn;
void main() { gl_Position = vec4(vertexPositionIn, 1.0); }

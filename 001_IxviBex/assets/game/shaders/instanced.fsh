#version 330 core
// IxviBex: vendored engine instanced.fsh
// Placeholder for the game's "instanced.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.fsh
uniform sampler2D tex;
uniform float ox_Strength;
uniform float ox_SunBias;
uniform float ox_BloomFeed;
uniform int sc_on;
uniform vec3 sc_tint;
uniform float sc_debug;
uniform float sm_debugBakedBlock;
uniform float specularStrength;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

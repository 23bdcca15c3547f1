#version 330 core
// IxviBex: vendored engine chunkliquid.fsh
// Placeholder for the game's "chunkliquid.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.fsh
uniform sampler2D terrainTex;
uniform float specularStrength;
uniform int rp_count;
uniform vec4 rp_a[64];
uniform vec4 rp_b[64];
uniform int cs_on;
uniform float cs_strength;
uniform sampler2D cs_map;
uniform vec2 cs_offset;
uniform vec2 cs_scale;
uniform vec2 cs_shear;
uniform float cs_deckRel;
uniform float cs_heightFade;
uniform int cs_debug;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

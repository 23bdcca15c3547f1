#version 330 core
// IxviBex: vendored engine chunkopaque.fsh
// Placeholder for the game's "chunkopaque.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.fsh
uniform sampler2D terrainTex;
uniform float sm_debugBakedBlock;
uniform int sm_outsideGBuffer;
uniform sampler2D specularTex;
uniform float sm_BloomScale;
uniform float specularStrength;
uniform float sm_specMapOn;
uniform vec3 sm_eyeOffset;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

#version 330 core
// IxviBex: vendored engine chunktopsoil.fsh
// Placeholder for the game's "chunktopsoil.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.fsh
uniform sampler2D terrainTex;
uniform float tl_Strength;
uniform float tl_Power;
uniform float tl_PowerGrass;
uniform float tl_ConeMin;
uniform float tl_ConeMinGrass;
uniform float tl_ShadowReach;
uniform float tl_BloomScale;
uniform float tl_EnvGate;
uniform vec3 tl_eyeOffset;
uniform sampler2D specularTex;
uniform float sm_BloomScale;
uniform float specularStrength;
uniform float sm_specMapOn;
uniform vec3 sm_eyeOffset;
uniform vec3 sunPosition;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

#version 330 core
// IxviBex: vendored engine entityanimated.fsh
// Placeholder for the game's "entityanimated.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.fsh
uniform sampler2D entityTex;
uniform int dl_selfEntityId;
uniform sampler2D specularTex;
uniform float sm_BloomScale;
uniform float specularStrength;
uniform float sm_specMapOn;
uniform vec3 sm_eyeOffset;
uniform vec3 sunPosition;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

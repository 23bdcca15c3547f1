#version 330 core
// IxviBex: vendored engine chunktransparent.fsh
// Placeholder for the game's "chunktransparent.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
#include fogandlight.fsh
uniform sampler2D terrainTex;
uniform int dl_count;
uniform vec4 dl_bounds;
uniform float dl_extra;
uniform float dl_strength;
uniform float dl_strengthPlaced;
uniform float dl_texelScale0;
uniform float dl_texelScale1;
uniform float dl_texelScale2;
uniform float dl_nearPlaced;
uniform float dl_nearCarried;
uniform float dl_foliageShadows;
uniform float dl_fadeBase;
uniform sampler2DArray dl_faces0;
uniform sampler2DArray dl_faces1;
uniform sampler2DArray dl_faces2;
uniform samplerBuffer dl_lightData;
uniform usampler3D dl_cellIndex;
uniform usamplerBuffer dl_lightList;
uniform vec3 dl_gridOrigin;
uniform vec3 dl_invCellSize;
uniform vec3 dl_gridDim;
uniform vec3 dl_farGridOrigin;
uniform vec3 dl_farInvCellSize;
uniform float dl_windWaveCounter;
uniform float dl_windWaveCounterHF;
uniform float dl_windSpeed;
uniform float dl_windIntensity;
uniform vec3 dl_windRef;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

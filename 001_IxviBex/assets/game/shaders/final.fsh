#version 330 core
// IxviBex: vendored engine final.fsh
// Placeholder for the game's "final.fsh" as IxviBex ships it: its includes and the uniforms and samplers the mod's features set or check here; no effect code.
uniform sampler2D primaryScene;
uniform sampler2D sm_bloomTex;
uniform float sm_bloomEnabled;
uniform float sm_bloomOverride;
uniform float sm_bloomIntensity;
uniform sampler2D vfScatterTex;
uniform sampler2D vfDepthTex;
uniform sampler2D vfDepthMipTex;
uniform float vf_Enabled;
uniform float vf_BlurRadius;
uniform vec2 vf_BlurTexel;
uniform float vf_BlurLod;
uniform float vf_BlurEnvLod;
uniform vec2 vf_ScatterSize;
uniform sampler2D cg_lut;
uniform vec4 cg_lutParams;
uniform float cg_enabled;
uniform float lf_Intensity;
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

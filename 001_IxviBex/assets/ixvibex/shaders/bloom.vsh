#version 330 core
// Placeholder for the IxviBex "bloom" program: it declares the inputs the mod sets and draws nothing of the effect.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
out vec2 uv;
uniform sampler2D bloomMaskTex;
uniform sampler2D bloomTex;
uniform sampler2D scene;
uniform float sm_bloomEnabled;
uniform float sm_bloomIntensity;
uniform float sm_bloomOverride;
uniform sampler2D sm_bloomTex;
uniform float sm_blurDir;
uniform float sm_blurScale;
uniform float sm_srcTexel;
uniform float sm_threshold;
void main() { uv = uvIn; gl_Position = vec4(vertexPositionIn, 1.0); }

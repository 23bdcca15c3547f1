#version 330 core
// Placeholder for the IxviBex "gtao_depth" program: it declares the inputs the mod sets and draws nothing of the effect.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
out vec2 uv;
uniform sampler2D aoTex;
uniform sampler2D gCentre;
uniform sampler2D gDepth;
uniform sampler2D gNormal;
uniform sampler2D gPosition;
uniform vec3 g_base_damp;
uniform vec3 g_foliage_intensity;
uniform sampler2D revealage;
uniform float uDir;
uniform float uFullSize;
uniform float uIntensity;
uniform vec2 uPower;
uniform float uProjScale;
uniform float uProjScaleY;
uniform vec2 uRadius;
uniform float uRevealAtn;
uniform vec3 uSlices;
uniform vec3 uSteps;
uniform float uTexel;
void main() { uv = uvIn; gl_Position = vec4(vertexPositionIn, 1.0); }

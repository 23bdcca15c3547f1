#version 330 core
// Placeholder for the IxviBex "godrays_blur" program: it declares the inputs the mod sets and draws nothing of the effect.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
out vec2 uv;
uniform sampler2D depthTex;
uniform sampler2D glowTex;
uniform float gr_aspect;
uniform float gr_blurDir;
uniform float gr_blurScale;
uniform float gr_cosMax;
uniform vec2 gr_hazeDecay;
uniform float gr_hazeKStep;
uniform float gr_hazeScale;
uniform float gr_hazeStep;
uniform float gr_invAngle;
uniform float gr_invProj;
uniform vec2 gr_invRadius;
uniform float gr_marchSign;
uniform vec2 gr_rayNorm;
uniform float gr_samples;
uniform vec2 gr_skyGlow;
uniform float gr_sunUV;
uniform float gr_sunView;
uniform sampler2D scene;
uniform sampler2D srcTex;
void main() { uv = uvIn; gl_Position = vec4(vertexPositionIn, 1.0); }

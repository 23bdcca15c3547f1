#version 330 core
// Placeholder for the IxviBex "cloudshadowmap" program: it declares the inputs the mod sets and draws nothing of the effect.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
out vec2 uv;
uniform sampler2D cs_cloudMap;
uniform float cs_debug;
uniform float cs_deckRel;
uniform float cs_heightFade;
uniform float cs_invLy;
uniform sampler2D cs_map;
uniform float cs_offset;
uniform float cs_on;
uniform float cs_origin;
uniform float cs_scale;
uniform float cs_shear;
uniform float cs_span;
uniform float cs_strength;
uniform float cs_yMax;
uniform float cs_yMin;
void main() { uv = uvIn; gl_Position = vec4(vertexPositionIn, 1.0); }

#version 330 core
// Placeholder for the IxviBex "mechshadowmap" program: it declares the inputs the mod sets and draws nothing of the effect.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
out vec2 uv;
uniform mat4 modelViewMatrix;
uniform mat4 projectionMatrix;
uniform sampler2D tex;
void main() { uv = uvIn; gl_Position = vec4(vertexPositionIn, 1.0); }

#version 330 core
// Placeholder for the IxviBex "godrays_blur" program: it declares the inputs the mod sets and draws nothing of the effect.
in vec2 uv;
out vec4 outColor;
void main() { outColor = vec4(0.0); }

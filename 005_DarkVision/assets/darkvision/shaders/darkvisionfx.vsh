#version 330 core
// Placeholder for the effect: passes the full-screen triangle (already in clip space) through.
layout(location = 0) in vec3 vertexPositionIn;
out vec2 uv;

void main()
{
    uv = vertexPositionIn.xy * 0.5 + 0.5;
    gl_Position = vec4(vertexPositionIn, 1.0);
}

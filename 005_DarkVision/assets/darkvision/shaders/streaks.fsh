#version 330 core
// Placeholder for the effect: adds the blurred streaks on top of what is drawn.
uniform sampler2D streakTex;
uniform float streaksIntensity;
in vec2 uv;
out vec4 outColor;

void main()
{
    outColor = vec4(texture(streakTex, uv).rgb * streaksIntensity, 1.0);
}

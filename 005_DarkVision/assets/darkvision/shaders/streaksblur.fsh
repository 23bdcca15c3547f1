#version 330 core
// Placeholder for the effect: seeds bright glow (pass 0), copies it (pass -1) and blurs it along
// one of three directions (passes 1-4, doubling stride).
uniform sampler2D prevTex;
uniform sampler2D glowTex;
uniform sampler2D primaryScene;
uniform sampler2D depthTex;
uniform sampler2D seedPrevTex;
uniform sampler2D transparentTex;
uniform int passIndex;
uniform int dirIndex;
uniform float stride;
uniform float streaksLength;
uniform float streaksIntensity;
uniform float streaksActivation;
in vec2 uv;
out vec4 outColor;

void main()
{
    if (passIndex < 0) {
        outColor = texture(prevTex, uv) * streaksIntensity;
        return;
    }
    if (passIndex == 0) {
        vec3 glow = texture(glowTex, uv).rgb * (1.0 - texture(transparentTex, uv).a);
        float luma = dot(texture(primaryScene, uv).rgb, vec3(0.299, 0.587, 0.114));
        float near = texture(depthTex, uv).r < 1.0 ? 1.0 : 0.0;
        vec3 seed = mix(glow * (1.0 - luma) * near, texture(seedPrevTex, uv).rgb, 0.5);
        outColor = vec4(seed * streaksActivation, 1.0);
        return;
    }
    float angle = 3.14159265 * float(dirIndex) / 3.0;
    vec2 dir = vec2(cos(angle), sin(angle)) * stride * streaksLength / vec2(textureSize(prevTex, 0));
    vec3 sum = texture(prevTex, uv).rgb * 0.4
             + (texture(prevTex, uv + dir).rgb + texture(prevTex, uv - dir).rgb) * 0.3;
    outColor = vec4(sum * streaksIntensity, 1.0);
}

#version 330 core
// Placeholder for the effect: a plain night-vision grade of the scene, brightened by the exposure.
uniform sampler2D primaryScene;
uniform sampler2D depthTex;
uniform float exposureLag;
uniform float exposureMult;
in vec2 uv;
out vec4 outColor;

void main()
{
    vec3 scene = texture(primaryScene, uv).rgb;
    float depth = texture(depthTex, uv).r;
    float exposure = 1.0 + exposureLag * exposureMult * (depth < 1.0 ? 1.0 : 0.5);
    outColor = vec4(scene * exposure, 1.0);
}

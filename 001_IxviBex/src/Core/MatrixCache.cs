/*
 * Keeps inverted copies of the current projection and origin-relative camera matrices, recomputed
 * at most once per value of the in-world elapsed-millisecond clock. EnsureUpdated compares the
 * clock with the last token and inverts into fixed arrays, so callers keep the same arrays and see
 * their contents change in place.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IxviBex.Core;

// Inverse projection and inverse camera matrix, cached so that every caller asking for them in
// the same in-world millisecond gets the same inverses instead of each recomputing two 4x4
// inverses. Render thread only.
public sealed class MatrixCache
{
	private readonly ICoreClientAPI _capi;
	private readonly float[] _invProjection;
	private readonly float[] _invModelView;
	private long _lastFrameToken;

	public MatrixCache(ICoreClientAPI api)
	{
		_capi = api;
		_invProjection = Mat4f.Create();
		_invModelView = Mat4f.Create();
		// -1 makes the first EnsureUpdated call compute the inverses.
		_lastFrameToken = -1;
	}

	/// <summary>
	/// The same array instance is always returned; only its contents change.
	/// </summary>
	public float[] InvProjection => _invProjection;
	public float[] InvModelView => _invModelView;

	// Recompute the inverse matrices when the in-world time has advanced. Call before reading
	// InvProjection / InvModelView.
	public void EnsureUpdated()
	{
		long uiFrameToken = _capi.InWorldEllapsedMilliseconds;
		// Two calls within the same millisecond reuse the first call's inverses.
		if (uiFrameToken == _lastFrameToken) return;
		_lastFrameToken = uiFrameToken;

		float[] projection = _capi.Render.CurrentProjectionMatrix;
		// A null source matrix leaves the previous inverse, or the identity from Mat4f.Create, in
		// place.
		if (projection != null) Mat4f.Invert(_invProjection, projection);

		float[] cameraMatrix = _capi.Render.CameraMatrixOriginf;
		if (cameraMatrix != null) Mat4f.Invert(_invModelView, cameraMatrix);
	}
}

/*
 * Disposable engine contract: turn raw BGR frames into results, raise movement events and reset
 * state.
 */
using System;
using Plugin.StuDiscipline.Models;

namespace Plugin.StuDiscipline;

public interface IStuDisciplineEngine : IDisposable
{
    FrameResult ProcessFrame(byte[] bgr, int width, int height, int stride = -1);
    event EventHandler<MoveEvent> MoveDetected;
    void Reset();
}

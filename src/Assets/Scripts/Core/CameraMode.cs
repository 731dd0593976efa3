/*
 * Five camera modes: three Top distances from close to far, then Chase and Hood.
 */
using UnityEngine;

public enum CameraMode
{
    TopClose,
    TopNormal,
    TopFar,
    Chase,
    Hood,
}

/*
 * Holds a tensor's shape and its flat float values, and refuses to be built unless every dimension
 * is positive and the value count equals the product of the dimensions.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace ValdeNo.Adapters.Onnx;

internal sealed record YamNetRuntimeTensor
{
    public YamNetRuntimeTensor(ImmutableArray<int> shape, ImmutableArray<float> values)
    {
        // Default arrays become empty here, so a default shape fails the check below with an
        // ArgumentException instead of throwing when it is read.
        var normalizedShape = shape.IsDefault ? ImmutableArray<int>.Empty : shape;
        var normalizedValues = values.IsDefault ? ImmutableArray<float>.Empty : values;
        if (normalizedShape.IsEmpty || normalizedShape.Any(static dimension => dimension <= 0))
        {
            throw new ArgumentException(
                "A concrete ONNX result tensor must have positive dimensions.",
                nameof(shape));
        }

        long expectedLength = 1;
        foreach (var dimension in normalizedShape)
        {
            // The checked multiply throws OverflowException on an overflowing product; for
            // example, shape [2,3] gives 6, so exactly 6 values are required.
            expectedLength = checked(expectedLength * dimension);
        }

        if (expectedLength != normalizedValues.Length)
        {
            throw new ArgumentException(
                "The ONNX result values do not match the declared concrete tensor shape.",
                nameof(values));
        }

        Shape = normalizedShape;
        Values = normalizedValues;
    }

    public ImmutableArray<int> Shape { get; }

    public ImmutableArray<float> Values { get; }
}

namespace D3DXMath
{
    /// <summary>
    /// A 4 x 4 matrix for row vectors, as D3DX keeps it: M[row * 4 + column].
    /// </summary>
    public class Matrix4
    {
        public readonly float[] M = new float[16];

        public static Matrix4 Identity
        {
            get
            {
                var m = new Matrix4();
                m.M[0] = m.M[5] = m.M[10] = m.M[15] = 1;
                return m;
            }
        }

        /// <summary>
        /// Left-handed orthographic projection of the box from (l, b, zn) to (r, t, zf).
        /// </summary>
        public static Matrix4 OrthoOffCenterLH(float l, float r, float b, float t, float zn, float zf)
        {
            var m = new Matrix4();
            m.M[0] = 2 / (r - l);
            m.M[5] = 2 / (t - b);
            m.M[10] = 1 / (zf - zn);
            m.M[12] = (l + r) / (l - r);
            m.M[13] = (t + b) / (b - t);
            m.M[14] = zn / (zn - zf);
            m.M[15] = 1;
            return m;
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var m = new Matrix4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        m.M[i * 4 + j] += a.M[i * 4 + k] * b.M[k * 4 + j];
            return m;
        }
    }
}

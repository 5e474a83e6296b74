using UnityEngine;

/// <summary>
/// GDT_Utils
/// Esta clase posee métodos que son de tipo Static es decir no necesitan instancia.
/// Con estos métodos estáticos podemos acceder sin instancia de tipo GDT_Utils a estos métodos simplemente escribiendo
/// GDT_Utils.[Método] directamente donde queramos.
/// </summary>
public class GDT_Utils : MonoBehaviour
{
    void Start()
    {

    }

    // Sea o no una línea esta abierta o no no nos importa. Nos importa que estando en un mismo plano X y Z podamos
    // saber el punto cercano de intersección con la otra línea
    const double MetersPerDegreeLatitude = 111319.9; // Aproximado, varía según latitud

    public static Vector3 PuntoInterseccion(Vector3 puntoRecta1, Vector3 direccionRecta1, Vector3 puntoRecta2, Vector3 direccionRecta2)
    {
        // Swaps the lines so the one divided by dz is not axis-aligned on X; when both have z = 0
        // the division still gives infinity or NaN.
        if (direccionRecta1.z == 0)
        {
            Vector3 aux1 = puntoRecta1;
            Vector3 aux2 = direccionRecta1;
            puntoRecta1 = puntoRecta2;
            direccionRecta1 = direccionRecta2;
            puntoRecta2 = aux1;
            direccionRecta2 = aux2;

        }
        double px1 = puntoRecta1.x;
        double pz1 = puntoRecta1.z;
        double dirx1 = direccionRecta1.x;
        double dirz1 = direccionRecta1.z;
        double px2 = puntoRecta2.x;
        double pz2 = puntoRecta2.z;
        double dirx2 = direccionRecta2.x;
        double dirz2 = direccionRecta2.z;
        // Solves on the XZ plane only; the result keeps line 1's Y slope, so Y is not matched to
        // line 2.
        double calculoIntersecacion1 = (-px1 + px2 - (-pz1 + pz2) * (dirx1 / dirz1)) /
                                       ((dirx1 / dirz1) * dirz2 - dirx2);
        double calculoIntersecacion2 = (-pz1 + pz2 + dirz2 * calculoIntersecacion1) /
                                       (dirz1);
        Vector3 direccionRecta1Definitiva = direccionRecta1 * (float)calculoIntersecacion2;
        Vector3 puntoIntersecacion = puntoRecta1 + direccionRecta1Definitiva;

        return puntoIntersecacion;
    }

    public static Vector3 PuntoMasProximoARecta(Vector3 puntoRecta1, Vector3 puntoRecta2, Vector3 puntoAnalisis)
    {
        // Referencia wikipedia
        Vector3 resultado = Vector3.zero;

        float vx = puntoRecta1.x - puntoRecta2.x;
        float vy = puntoRecta1.y - puntoRecta2.y;
        float vz = puntoRecta1.z - puntoRecta2.z;

        float ux = puntoAnalisis.x - puntoRecta2.x;
        float uy = puntoAnalisis.y - puntoRecta2.y;
        float uz = puntoAnalisis.z - puntoRecta2.z;

        float num = ux * vx + uy * vy + uz * vz;
        float den = vx * vx + vy * vy + vz * vz;
        // Fraction of the segment from point 2 toward point 1; when both points coincide den is 0
        // and the result is NaN.
        float c = num * (1.0f / den);

        float vcx = c * vx;
        float vcy = c * vy;
        float vcz = c * vz;
        resultado.x = puntoRecta2.x + vcx;
        resultado.y = puntoRecta2.y + vcy;
        resultado.z = puntoRecta2.z + vcz;

        return resultado;
    }

    public static void DestroyAllMyChilds(GameObject obj)
    {
        // Children are gathered first because destroying at once while indexing would shift the
        // child list.
        Transform[] arrayTransforms = new Transform[obj.transform.childCount];

        for (int i = 0; i < arrayTransforms.Length; i++)
        {
            arrayTransforms[i] = obj.transform.GetChild(i);
        }
        for (int i = 0; i < arrayTransforms.Length; i++)
        {
            GameObject.DestroyImmediate(arrayTransforms[i].gameObject);
        }
    }
    public static void DestroyAllMyChilds(Transform obj)
    {
        Transform[] arrayTransforms = new Transform[obj.childCount];

        for (int i = 0; i < arrayTransforms.Length; i++)
        {
            arrayTransforms[i] = obj.GetChild(i);
        }
        for (int i = 0; i < arrayTransforms.Length; i++)
        {
            GameObject.DestroyImmediate(arrayTransforms[i].gameObject);
        }
    }

    public static void InterpolarPuntosEnLineRenderer(LineRenderer lineRenderer, int cantidadPuntosLineasGuia)
    {
        if (lineRenderer == null)
        {
            return;
        }

        // Evitar interpolar si no hay puntos suficientes (mínimo 2 para interpolar)
        if (cantidadPuntosLineasGuia < 2)
        {
            return;
        }

        if (lineRenderer.positionCount < 2)
        {
            return;
        }

        // Obtener el primer y último punto de la línea existente
        Vector3 puntoInicio = lineRenderer.GetPosition(0);
        Vector3 puntoFinal = lineRenderer.GetPosition(lineRenderer.positionCount - 1);

        Vector3[] posicionesInterpoladas = new Vector3[cantidadPuntosLineasGuia];

        // Mantener siempre el primer y último punto al principio y al final
        posicionesInterpoladas[0] = puntoInicio;
        posicionesInterpoladas[posicionesInterpoladas.Length - 1] = puntoFinal;

        // Interpolar entre los puntos intermedios
        for (int i = 1; i < cantidadPuntosLineasGuia - 1; i++)
        {
            // Evenly spaced; with 5 points t is 0.25, 0.5 and 0.75 in between.
            float t = (float)i / (cantidadPuntosLineasGuia - 1);
            posicionesInterpoladas[i] = Vector3.Lerp(puntoInicio, puntoFinal, t);
        }

        // Ajustar la cantidad de puntos en el LineRenderer
        lineRenderer.positionCount = posicionesInterpoladas.Length;

        // Aplicar los nuevos puntos
        lineRenderer.SetPositions(posicionesInterpoladas);
    }

    /// <summary>
    /// Busca el primer componente del tipo <typeparamref name="T"/> en los ancestros del transform dado (excluyéndose a sí mismo).
    /// </summary>
    /// <typeparam name="T">Tipo de componente a buscar.</typeparam>
    /// <param name="transform">Transform desde donde empezar la búsqueda.</param>
    /// <param name="parameter">Valor de salida con el componente encontrado, nulo si no existe.</param>
    /// <returns>True si se encontró el componente; false en caso contrario.</returns>
    public static bool FindComponentInParent<T>(Transform transform, out T parameter)
    {
        Transform parent = transform.parent;

        while (parent != null)
        {
            parameter = parent.GetComponent<T>();
            // A generic T compares by reference, so an engine object is tested through its own
            // operator, which treats a destroyed or missing component as null.
            if (parameter is Object found ? found != null : parameter != null)
                return true;

            parent = parent.parent;
        }

        parameter = default;
        return false;
    }

    /// <summary>
    /// Redondea un valor float a un número específico de decimales.
    /// </summary>
    /// <returns>valor truncado</returns>
    public static float TruncateDecimal(float value, int decimalPlaces)
    {
        // Valid range is 0 to 6 places, the size of multipliers.
        if (decimalPlaces < 0 || decimalPlaces >= multipliers.Length)
        {
            return value; // Si se pasa un valor fuera de rango, devolvemos el valor original.
        }

        float multiplier = multipliers[decimalPlaces];
        // Rounds rather than truncates; 1.2345 at 2 places gives 1.23, and 1.235 may go either way
        // because of float error.
        return Mathf.Round(value * multiplier) / multiplier;
    }

    /// <summary>
    /// Redondea únicamente las coordenadas X y Z de un Vector3 a los decimales especificados.
    /// </summary>
    public static Vector3 TruncateXZ(Vector3 position, int decimalPlaces)
    {
        return new Vector3(TruncateDecimal(position.x, decimalPlaces),
                           position.y,  // Y no se modifica
                           TruncateDecimal(position.z, decimalPlaces));
    }

    public static Vector3 TruncateXZToString3Decimales(Vector3 position)
    {

        // Invariant culture keeps the decimal point a dot, so parsing works on any locale.
        string xString = position.x.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        string zString = position.z.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        Vector3 truncatedVector = default;
        truncatedVector.x = float.Parse(xString, System.Globalization.CultureInfo.InvariantCulture);
        truncatedVector.z = float.Parse(zString, System.Globalization.CultureInfo.InvariantCulture);
        truncatedVector.y = position.y;
        return truncatedVector;
    }
    // array de multiplicadores para redondeo
    private static readonly float[] multipliers = { 1f, 10f, 100f, 1000f, 10000f, 100000f, 1000000f };

    /// <summary>
    /// Búsqueda recursiva del hijo
    /// </summary>
    public static Transform FindChildRecursively(Transform parent, string name)
    {
        // The starting transform is checked too, so it can be returned itself.
        if (parent.name == name)
        {
            return parent;
        }

        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }

            Transform found = FindChildRecursively(child, name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Mezcla una lista usando el algoritmo de Fisher-Yates (Durstenfeld).
    /// Modifica la lista original "in place".
    /// </summary>
    /// <typeparam name="T">Tipo de los elementos de la lista.</typeparam>
    /// <param name="list">Lista a mezclar.</param>
    public static void Shuffle<T>(System.Collections.Generic.List<T> list)
    {
        if (list == null)
            throw new System.ArgumentNullException(nameof(list));

        if (list.Count <= 1)
            return;

        // A new unseeded Random per call; calls made very close together may share a seed and give
        // the same order.
        var rng = new System.Random();
        int n = list.Count;

        while (n > 1)
        {
            n--;
            // k ranges 0..n, so an item may stay in place, which keeps every order equally likely.
            int k = rng.Next(n + 1);
            // Intercambiar list[n] con list[k]
            T tmp = list[k];
            list[k] = list[n];
            list[n] = tmp;
        }
    }

    /// <summary>
    /// Mezcla una lista usando el algoritmo de Fisher-Yates con el generador proporcionado.
    /// </summary>
    /// <typeparam name="T">Tipo del elemento.</typeparam>
    public static void Shuffle<T>(System.Collections.Generic.List<T> list, System.Random rng)
    {
        if (list == null)
            throw new System.ArgumentNullException(nameof(list));
        if (rng == null)
            throw new System.ArgumentNullException(nameof(rng));

        if (list.Count <= 1)
            return;

        int n = list.Count;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            T tmp = list[k];
            list[k] = list[n];
            list[n] = tmp;
        }
    }

    /// <summary>
    /// Mezcla un array usando Fisher-Yates. Devuelve una versión "in-place" del array.
    /// </summary>
    public static void Shuffle<T>(T[] array)
    {
        if (array == null)
            throw new System.ArgumentNullException(nameof(array));

        if (array.Length <= 1)
            return;

        var rng = new System.Random();
        int n = array.Length;

        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            // Intercambiar array[n] con array[k]
            T tmp = array[k];
            array[k] = array[n];
            array[n] = tmp;
        }
    }

    /// <summary>
    /// Mezcla un array usando Fisher-Yates con el generador proporcionado.
    /// </summary>
    public static void Shuffle<T>(T[] array, System.Random rng)
    {
        if (array == null)
            throw new System.ArgumentNullException(nameof(array));
        if (rng == null)
            throw new System.ArgumentNullException(nameof(rng));

        if (array.Length <= 1)
            return;

        int n = array.Length;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            T tmp = array[k];
            array[k] = array[n];
            array[n] = tmp;
        }
    }
}

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Joins lines and polylines into longer polylines wherever an end meets a start within the
/// distance tolerance and the touching segments are parallel.
/// </summary>
public class CurvesJoiner
{
    /// <summary>
    /// The same value serves as the distance limit and, read as degrees, as the angle limit.
    /// </summary>
    private double tolerance; // Toleranz für Zusammenhangsbedingungen

    public CurvesJoiner(double tolerance)
    {
        this.tolerance = tolerance;
    }

    public List<Polyline> JoinLinesAndPolylines(List<Curve> curves)
    {
        List<Polyline> joinedPolylines = new List<Polyline>();
        
        // Trenne Linien und Polylinien
        var lines = curves.OfType<Line>().ToList();
        var polylines = curves.OfType<Polyline>().ToList();

        // Konvertiere Linien in Polylinien
        foreach (var line in lines)
        {
            // A line becomes a two-vertex polyline with zero bulge and width, so its Z coordinates
            // are dropped.
            Polyline poly = new Polyline();
            poly.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
            poly.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
            polylines.Add(poly);
        }

        // Füge zusammenhängende Polylines zusammen
        while (polylines.Any())
        {
            // Greedy chaining: the first remaining polyline grows until no other one attaches,
            // then the next remaining polyline starts a new chain.
            Polyline current = polylines[0];
            polylines.RemoveAt(0);

            bool merged;
            do
            {
                merged = false;
                for (int i = 0; i < polylines.Count; i++)
                {
                    Polyline next = polylines[i];
                    bool reverse;

                    if (AreConnected(current, next, out reverse))
                    {
                        if (reverse)
                        {
                            // Umkehren der Polyline, falls die Verbindung rückwärts ist
                            next.ReverseCurve();
                        }

                        MergePolylines(current, next);
                        // Removing at i and breaking at once keeps the loop index valid; the
                        // do-while then rescans from the start because the end of current has
                        // moved.
                        polylines.RemoveAt(i);
                        merged = true;
                        break;
                    }
                }
            } while (merged);

            joinedPolylines.Add(current);
        }

        return joinedPolylines;
    }

    // Prüft, ob zwei Polylinien verbunden oder aufeinanderfolgend sind, unter Berücksichtigung der Toleranz
    private bool AreConnected(Polyline poly1, Polyline poly2, out bool reverse)
    {
        reverse = false;

        // Prüfe ob der Endpunkt von poly1 mit dem Startpunkt von poly2 verbunden ist (unter Berücksichtigung der Toleranz und Kollinearität)
        if (IsConnectedAndCollinear(poly1.EndPoint, poly2.StartPoint, poly1, poly2))
        {
            return true;
        }

        // Prüfe ob der Endpunkt von poly1 mit dem Endpunkt von poly2 verbunden ist (poly2 muss umgekehrt werden)
        if (IsConnectedAndCollinear(poly1.EndPoint, poly2.EndPoint, poly1, poly2))
        {
            reverse = true;
            return true;
        }

        // Prüfe ob der Startpunkt von poly1 mit dem Endpunkt von poly2 verbunden ist (falls poly2 umgekehrt hinzugefügt werden muss)
        if (IsConnectedAndCollinear(poly1.StartPoint, poly2.EndPoint, poly1, poly2))
        {
            // Current is reversed here and next is reversed by the caller, so next follows current's end.
            poly1.ReverseCurve();
            reverse = true;  // Poly2 muss umgekehrt werden
            return true;
        }

        return false;
    }

    // Prüft, ob zwei Punkte innerhalb der Toleranz verbunden sind und ob die Segmente kollinear sind
    private bool IsConnectedAndCollinear(Point3d pt1, Point3d pt2, Polyline poly1, Polyline poly2)
    {
        // Both polylines need at least two vertices, because the direction reads the
        // second-to-last and the second vertex.
        if (pt1.DistanceTo(pt2) <= tolerance)
        {
            // Berechne die Richtung der Segmente am Verbindungspunkt
            Vector3d vec1 = (poly1.GetPoint3dAt(pt1 == poly1.EndPoint ? poly1.NumberOfVertices - 2 : 1) - pt1).GetNormal();
            Vector3d vec2 = (pt2 - poly2.GetPoint3dAt(pt2 == poly2.StartPoint ? 1 : poly2.NumberOfVertices - 2)).GetNormal();

            // Berechne den Winkel zwischen den beiden Segmenten
            double dotProduct = vec1.DotProduct(vec2);
            // A tolerance of 0.01 gives cos(0.01°) ≈ 0.99999998, so the segments must be almost
            // exactly parallel.
            double angleTolerance = Math.Cos(tolerance * Math.PI / 180.0); // Umrechnung der Toleranz in Grad

            // The absolute value accepts parallel and antiparallel segments alike.
            return Math.Abs(dotProduct) >= angleTolerance;
        }
        return false;
    }
    
    // Führt zwei Polylines zusammen
    private void MergePolylines(Polyline target, Polyline source)
    {
        // Source vertices are appended in order, so the shared joint point appears twice in
        // target, and source bulges are kept.
        int numVertices = target.NumberOfVertices;

        for (int i = 0; i < source.NumberOfVertices; i++)
        {
            Point2d point = source.GetPoint2dAt(i);
            target.AddVertexAt(numVertices + i, point, source.GetBulgeAt(i), 0, 0);
        }
    }
}

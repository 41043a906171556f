import Rhino.Geometry as rg

points = []
for i in range(5):
    points.append(rg.Point3d(i, i * i, 0))
a = points

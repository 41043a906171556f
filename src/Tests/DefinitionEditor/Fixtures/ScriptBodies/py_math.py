import math

values = []
for i in range(10):
    values.append(math.sin(i * math.pi / 10))
a = values

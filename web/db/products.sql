SELECT id, name, price FROM products WHERE category = {category} ORDER BY id

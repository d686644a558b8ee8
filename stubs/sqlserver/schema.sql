-- Demo database, user and data for the SQL Server stand-in (loaded by start.sh as MariaDB's root).
CREATE DATABASE IF NOT EXISTS demo;
CREATE USER IF NOT EXISTS 'demo'@'%' IDENTIFIED BY 'demo';
GRANT ALL ON demo.* TO 'demo'@'%';
USE demo;

CREATE OR REPLACE TABLE products (
  id INT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  category VARCHAR(50) NOT NULL,
  price DECIMAL(10,2) NULL
);
INSERT INTO products VALUES
  (1, 'Tea', 'drinks', 2.50),
  (2, 'Coffee', 'drinks', 3.00),
  (3, 'Water', 'drinks', NULL),
  (4, 'Bread', 'food', 1.20),
  (5, 'Pie "Deluxe" C:\\oven\nhot', 'misc', 4.00);

-- Lists a category's products, counts them (OUT) and appends the category to a label (INOUT).
DELIMITER //
CREATE OR REPLACE PROCEDURE product_report(IN p_category VARCHAR(50), OUT p_count INT, INOUT p_label VARCHAR(100))
BEGIN
  SELECT id, name, price FROM products WHERE category = p_category ORDER BY id;
  SELECT COUNT(*) INTO p_count FROM products WHERE category = p_category;
  SET p_label = CONCAT(p_label, ': ', p_category);
END //
DELIMITER ;

-- The reports' queries (ReportSqlBuilder: @from, @to, @user, {items} over l.item_id) and the reports themselves.
ALTER TABLE reports ADD COLUMN sql TEXT;

INSERT INTO reports (name, category, description, sort_order, sql) VALUES
('Продажби по артикули', 'Продажби', 'Количество и сума на всеки продаден артикул за периода; сторното е извадено.', 1,
 'SELECT l.item_code AS "Код", l.item_name AS "Артикул", SUM(l.qty) AS "Кол-во", ROUND(SUM(l.total_cents) / 100.0, 2) AS "Сума, €"
  FROM sale_lines l JOIN sales s ON s.id = l.sale_id
  WHERE s.status = 2 AND s.closed_utc >= @from AND s.closed_utc < @to AND (@user IS NULL OR s.operator_user_id = @user) AND {items}
  GROUP BY l.item_id, l.item_code, l.item_name ORDER BY l.item_code'),
('Продажби по дни', 'Продажби', 'Брой документи и сума за всеки ден от периода; сторното е извадено.', 2,
 'SELECT date(s.closed_utc, ''localtime'') AS "Дата", COUNT(DISTINCT s.id) AS "Документи", ROUND(SUM(l.total_cents) / 100.0, 2) AS "Сума, €"
  FROM sale_lines l JOIN sales s ON s.id = l.sale_id
  WHERE s.status = 2 AND s.closed_utc >= @from AND s.closed_utc < @to AND (@user IS NULL OR s.operator_user_id = @user) AND {items}
  GROUP BY date(s.closed_utc, ''localtime'') ORDER BY 1'),
('Касови бележки', 'Продажби', 'Приключените продажби за периода с номера на бележката; от избраната бележка се пуска сторно.', 3,
 'SELECT datetime(s.closed_utc, ''localtime'') AS "Време", f.receipt_no AS "#", u.display_name AS "Оператор",
         ROUND(s.total_cents / 100.0, 2) AS "Сума, €", f.fiscal_memory_no || ''*'' || f.receipt_no AS "@storno"
  FROM sales s LEFT JOIN fiscal_receipts f ON f.sale_id = s.id LEFT JOIN users u ON u.id = s.operator_user_id
  WHERE s.kind = 0 AND s.status = 2 AND s.closed_utc >= @from AND s.closed_utc < @to AND (@user IS NULL OR s.operator_user_id = @user)
    AND EXISTS (SELECT 1 FROM sale_lines l WHERE l.sale_id = s.id AND {items})
  ORDER BY s.closed_utc');
